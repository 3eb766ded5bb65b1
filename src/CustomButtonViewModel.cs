/*
 * Represents one custom button built from a CustomButtonDescription. The tooltip and image are
 * copied at construction, while the tag is read from the description each time. A press queues a
 * thread-pool work item that hands the tag to the owning CustomButtonsOperatorViewModel, which
 * calls the microscope manager and handles any error. The operator also sets IsEnabled from the
 * connection state.
 */
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels;
using System;
using System.Drawing;

namespace Rendario.Applications.Perseus.Plugin.LA.ViewModels
{
    public class CustomButtonViewModel : ViewModelBase
    {
        private readonly CustomButtonDescription buttonDescription;
        private readonly CustomButtonsOperatorViewModel buttonsOperator;
        private readonly IDialogService dialogService;

        /// <summary>
        /// Public backing field for Image; assigning it directly skips the change notification that
        /// the property raises.
        /// </summary>
        public Bitmap image;

        private String toolTip = "";
        private bool isEnabled;
        private RelayCommand customButtonPressCommand;

        public CustomButtonViewModel(CustomButtonDescription buttonDescription, CustomButtonsOperatorViewModel buttonsOperator, IDialogService dialogService)
        {
            this.buttonDescription = buttonDescription;
            this.buttonsOperator = buttonsOperator;
            this.dialogService = dialogService;
            // Buttons start enabled; the operator sets their real state right after creating them.
            isEnabled = true;
            ToolTip = buttonDescription.ToolTip;
            Image = buttonDescription.Image;
        }

        public int Tag
        {
            get
            {
                return this.buttonDescription.Tag;
            }
        }

        public String ToolTip
        {
            get
            {
                return toolTip;
            }
            private set
            {
                if (toolTip != value)
                {
                    toolTip = value;
                    OnPropertyChanged("ToolTip");
                }
            }
        }

        public Bitmap Image
        {
            get
            {
                return image;
            }
            set
            {
                if (image != value)
                {
                    image = value;
                    OnPropertyChanged("Image");
                }
            }
        }

        public bool IsEnabled
        {
            get
            {
                return isEnabled;
            }
            set
            {
                if (isEnabled != value)
                {
                    isEnabled = value;
                    OnPropertyChanged("IsEnabled");
                }
            }
        }

        public RelayCommand CustomButtonPressCommand
        {
            get
            {
                if (this.customButtonPressCommand == null)
                {
                    // Created once on first access and reused afterwards.
                    customButtonPressCommand = new RelayCommand(param =>
                    {
                        ButtonClick();
                    });
                }
                return customButtonPressCommand;
            }
        }

        private void ButtonClick()
        {
            // Runs the press off the calling thread so the UI stays free while the manager works;
            // the tag is read when the work item runs.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                buttonsOperator.PressButton(Tag);
            });
        }

    }
}
