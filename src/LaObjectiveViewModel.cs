/*
 * Wraps one microscope objective for display and selection. The constructor copies the objective's
 * colour into a brush and converts its z-steps into focus-step lengths. It sets IsSelected from
 * whether the objective equals the manager's current objective, then keeps IsSelected in step
 * through the manager's CurrentObjectiveChanged event. ClickCommand runs Click. Click asks the
 * manager to switch to this objective once the user has passed up to two confirmation dialogs.
 * Click never changes IsSelected itself; the selection only follows the manager's change event.
 */
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Rendario.Types;
using Maps.Common.Services.ServiceContainer;
using Maps.Common.Utils.Logging;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Rendario.Applications.Perseus.Plugin.LA.ViewModels
{
    public class LaObjectiveViewModel : ViewModelBase
    {
        #region Members

        /// <summary>
        /// The wrapped objective, compared with == against the manager's current objective both at
        /// construction and on every change event to decide IsSelected.
        /// </summary>
        private readonly LaObjective objective;
        private readonly ILaMicroscopeManager microscopeManager;
        private readonly IDialogService dialogService;
        private readonly IServiceFactory serviceFactory;

        /// <summary>
        /// Filled once in the constructor, so changes made later to the objective's ZSteps do not
        /// appear here.
        /// </summary>
        private IList<Length> focusSteps;
        private bool isSelected;
        private ICommand clickCommand;

        #endregion Members

        #region Constructors

        public LaObjectiveViewModel(LaObjective objective, IServiceFactory serviceFactory, ILaMicroscopeManager microscopeManager)
        {
            this.microscopeManager = microscopeManager;
            this.objective = objective;
            this.serviceFactory = serviceFactory;
            this.dialogService = serviceFactory.GetService<IDialogService>();
            // The starting selection is read before the event subscription below; from then on
            // only the change handler updates it.
            this.IsSelected = objective == microscopeManager.CurrentObjective;            
            this.MagBrush = new SolidColorBrush(objective.MagColor);
            this.focusSteps = new List<Length>();
            // Each z-step is converted with ToRendarioType into a Length, keeping the objective's
            // order.
            foreach (var step in objective.ZSteps)
            {
                this.focusSteps.Add(step.ToRendarioType());
            }

            // Every instance subscribes, so each one re-evaluates its own selection whenever the
            // manager switches objective.
            microscopeManager.CurrentObjectiveChanged += microscopeManager_CurrentObjectiveChanged;
        }

        #endregion Constructors

        #region Event Handlers

        /// <summary>
        /// Every change broadcast reaches every instance. Instances whose objective equals e.Data
        /// become selected and the rest are deselected, so a list of these view models follows the
        /// manager without any coordinating code.
        /// </summary>
        private void microscopeManager_CurrentObjectiveChanged(object sender, Base.Types.EventArgs<LaObjective> e)
        {
            IsSelected = this.objective == e.Data;
        }

        #endregion Event Handlers

        #region Methods

        /// <summary>
        /// Gated in three steps: a connected microscope, user confirmation when the immersion type
        /// differs from the current objective, and acknowledgement when the job queue would mix
        /// immersions. Only if all three pass does the manager get the request.
        /// </summary>
        private void Click()
        {
            try
            {
                // When the microscope is disconnected the click does nothing and no dialog
                // appears.
                if (microscopeManager.IsConnected)
                {
                    var confirmedByUser = true;
                    // A change with the same immersion skips this Yes/No prompt and goes straight
                    // to the queue check.
                    if (microscopeManager.CurrentObjective.Immersion != objective.Immersion)
                    {
                        var result = dialogService.ShowMessage("Changing objective",
                                                                      string.Format(
                                                                          "Confirm changing to objective with immersion mode: {0}.",
                                                                          objective.Immersion),
                                                                      Maps.Plugins.Interfaces.Services.DialogFactoryService.
                                                                          Dialogs.MessageDialog.ButtonPreset.YesNo,
                                                                      Maps.Plugins.Interfaces.Services.DialogFactoryService.
                                                                          Dialogs.MessageDialog.DialogIcon.Question);

                        confirmedByUser = (result == Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Result.Yes);
                    }

                    if (confirmedByUser)
                    {
                        var warnedAndConfirmed = true;
                        // This check is independent of the first prompt, so a user may be asked
                        // twice. Here Ok is required and Cancel aborts the change.
                        if (!microscopeManager.CheckConsistentImmersionInQueue(objective.Immersion))
                        {
                            var confirmImmersionStartup =
                                this.dialogService.ShowMessage("Immersion Change",
                                                               "This will cause an objective change of differing immersions in the job queue, are you certain you want to change objective?",
                                                               Maps.Plugins.Interfaces.Services.DialogFactoryService.
                                                                   Dialogs.MessageDialog.ButtonPreset.OkCancel,
                                                               Maps.Plugins.Interfaces.Services.DialogFactoryService.
                                                                   Dialogs.MessageDialog.DialogIcon.Question);
                            warnedAndConfirmed = confirmImmersionStartup ==
                                                 Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.
                                                     MessageDialog.Result.Ok;
                        }

                        if (warnedAndConfirmed)
                        {
                            // Passes this view model as the sender. IsSelected is not set here; it
                            // changes only when the manager raises CurrentObjectiveChanged.
                            microscopeManager.SetCurrentObjective(this, objective);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions from the dialogs or the manager are logged and shown to the user.
                // Selection stays at whatever the manager last reported.
                Log.WriteException("Error while changing objective.", "InternalError", "LaObjectiveViewModel", e);
                dialogService.ShowUnexpectedError("Error", e);
            }
        }

        #endregion Methods

        #region Properties

        public LaObjective Objective
        {
            get { return objective; }
        }

        public Brush MagBrush { get; private set; }

        public string Magnification
        {
            get { return objective.Magnification; }
        }

        public string Immersion
        {
            get { return objective.Immersion.ToString(); }
        }

        public IList<Length> FocusSteps
        {
            get { return this.focusSteps; }
        }

        /// <summary>
        /// The setter is private and raises notification only on a real change, so repeated events
        /// with the same outcome stay silent.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return isSelected;
            }
            private set
            {
                if (this.isSelected != value)
                {
                    this.isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        #endregion Properties

        #region Commands

        /// <summary>
        /// Created on first access and cached after that. The command parameter is ignored, and the
        /// connection check lives inside Click rather than in the command.
        /// </summary>
        public ICommand ClickCommand
        {
            get
            {
                if (this.clickCommand == null)
                {
                    this.clickCommand = new RelayCommand(param => Click());
                }
                return this.clickCommand;
            }
        }

        #endregion Commands
    }
}
