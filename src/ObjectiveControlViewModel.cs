/*
 * Exposes the microscope's objectives as a list of LaObjectiveViewModel and tracks which entry is
 * current. The list is built on the constructing thread if the microscope is already connected;
 * otherwise it is built through the dispatcher whenever the manager reports a connection. Each
 * rebuild creates fresh view models. The current entry is found by matching against the manager's
 * current objective after each rebuild and on every CurrentObjectiveChanged event.
 */
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Maps.Common.Services.ServiceContainer;
using Maps.Common.Utils.Logging;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Applications.Perseus.Plugin.LA.ViewModels
{
    public class ObjectiveControlViewModel : ViewModelBase
    {
        #region Members

        private readonly ILaMicroscopeManager microscopeManager;
        private readonly IDispatcherService dispatcherService;
        private readonly IServiceFactory serviceFactory;
        private IList<LaObjectiveViewModel> availableObjectives;
        private LaObjectiveViewModel currentObjective;

        #endregion Members

        #region Constructors

        public ObjectiveControlViewModel(IServiceFactory serviceFactory, ILaMicroscopeManager microscopeManager)
        {
            this.serviceFactory = serviceFactory;
            dispatcherService = serviceFactory.GetService<IDispatcherService>();
            this.microscopeManager = microscopeManager;

            // When disconnected at construction the list stays null until a connection is
            // reported.
            if (microscopeManager.IsConnected)
                this.GetObjectiveList();

            microscopeManager.IsConnectedChanged += microscopeManager_IsConnectedChanged;
            microscopeManager.CurrentObjectiveChanged += microscopeManager_CurrentObjectiveChanged;
        }

        #endregion Constructors

        #region Event Handlers

        private void microscopeManager_IsConnectedChanged(object sender, EventArgs e)
        {
            // Disconnection is ignored here, so the list and current entry keep their last values.
            if (microscopeManager.IsConnected)
            {
                dispatcherService.BeginInvoke(this.GetObjectiveList);
            }
        }

        private void microscopeManager_CurrentObjectiveChanged(object sender, Base.Types.EventArgs<LaObjective> e)
        {
            // Matches the new objective against the view models by reference; with no match, or
            // no list yet, the current objective becomes null.
            CurrentObjective = this.AvailableObjectives?.FirstOrDefault(objVM => objVM.Objective == e.Data);
        }

        #endregion Event Handlers

        #region Methods

        private void GetObjectiveList()
        {
            var objList = new List<LaObjectiveViewModel>();
            foreach (var obj in microscopeManager.AvailableObjectives)
            {
                // Each new view model subscribes itself to the manager and works out its own
                // IsSelected.
                objList.Add(new LaObjectiveViewModel(obj,serviceFactory, microscopeManager));
            }
            // A new list instance always differs from the old one, so this always raises change
            // notification.
            this.AvailableObjectives = objList;

            // Matched with == against the manager's current objective; the result is null when
            // nothing matches.
            CurrentObjective = this.AvailableObjectives.FirstOrDefault(objVM => objVM.Objective == microscopeManager.CurrentObjective);
        }

        #endregion Methods

        #region Properties

        public IList<LaObjectiveViewModel> AvailableObjectives
        {
            get { return availableObjectives; }
            private set
            {
                if (availableObjectives != value)
                {
                    availableObjectives = value;
                    OnPropertyChanged("AvailableObjectives");
                }
            }
        }

        public LaObjectiveViewModel CurrentObjective
        {
            get
            {
                return this.currentObjective;
            }
            private set
            {
                if (this.currentObjective != value)
                {
                    this.currentObjective = value;
                    this.OnPropertyChanged("CurrentObjective");
                }
            }
        }

        #endregion Properties
    }
}
