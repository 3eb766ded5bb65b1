/*
 * Builds the custom-button view models from the microscope manager's button descriptions and keeps
 * their enabled state in line with the connection. The list is built at construction and rebuilt
 * on each change to connected; on a disconnect the existing buttons stay but are disabled. Presses
 * from the buttons arrive at PressButton, which reports failures instead of throwing.
 */
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Maps.Common.Utils.Logging;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels;
using System;
using System.Collections.ObjectModel;

namespace Rendario.Applications.Perseus.Plugin.LA.ViewModels
{
    public class CustomButtonsOperatorViewModel : ViewModelBase
    {
		readonly ILaMicroscopeManager microscopeManager;
        private IDialogService dialogService;

        public CustomButtonsOperatorViewModel(ILaMicroscopeManager microscopeManager, IDialogService dialogService)
        {
            this.microscopeManager = microscopeManager;
            this.dialogService = dialogService;
            microscopeManager.IsConnectedChanged += microscopeManager_IsConnectedChanged;
            // Passing true builds the list even when not connected, so Buttons is set before any
            // handler runs; the buttons then start disabled if there is no connection.
            UpdateButtons(true);
        }

        void microscopeManager_IsConnectedChanged(object sender, EventArgs e)
        {
            UpdateButtons(microscopeManager.IsConnected);
        }

        private void UpdateButtons(bool setButtons)
        {
            if (setButtons)
            {
                ObservableCollection<CustomButtonViewModel> buttons = new ObservableCollection<CustomButtonViewModel>();
                // A null description list yields an empty collection.
                if (microscopeManager.CustomButtons != null)
                {
                    foreach (CustomButtonDescription buttonDescription in microscopeManager.CustomButtons)
                    {
                        buttons.Add(new CustomButtonViewModel(buttonDescription, this, this.dialogService));
                    }
                }

                Buttons = new ReadOnlyObservableCollection<CustomButtonViewModel>(buttons);
                OnPropertyChanged("Buttons");
            }
            foreach (CustomButtonViewModel button in Buttons)
            {
                button.IsEnabled = microscopeManager.IsConnected;
            }
        }

        public ReadOnlyObservableCollection<CustomButtonViewModel> Buttons { get; private set; }

        /// <summary>
        /// Runs on the thread-pool thread that the button queued, so exceptions are caught here,
        /// logged and shown as an unexpected-error dialog.
        /// </summary>
        public void PressButton(int buttonTag)
        {
            try
            {
                microscopeManager.PressCustomButton(buttonTag);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.Message, LogEntryCategory.InternalError, "CustomButtonsOperatorViewModel", ex);
                dialogService.ShowUnexpectedError("Error", ex);
            }
        }
    }
}
