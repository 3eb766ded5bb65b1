/*
 * Backs a context menu on tile layers in the layer tree with two actions. One pushes the selected
 * layer's grid definition to the microscope on a thread-pool thread. The other pulls the
 * microscope's current settings into the selected layer. UpdateState decides whether each action
 * is enabled. It runs once in the constructor and is queued through the dispatcher whenever the
 * selection, system lock, microscope connection or job director state changes. Both actions read
 * the selected layer at the moment they run. Failures are logged and shown in a dialog.
 */
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Maps.Common.PerseusBase;
using Maps.Common.Services.ServiceContainer;
using Maps.Common.Utils.Logging;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Manager;
using Maps.Plugins.ViewModels;
using System;
using System.Threading;

namespace Rendario.Applications.Perseus.Plugin.LA.ViewModels
{
    public class LayerTreeTileLayerContextMenuViewModel : ViewModelBase
    {
        #region Fields

        private readonly IServiceFactory serviceFactory;
        private readonly ILaMicroscopeSettings appSettings;
        private readonly ILaMicroscopeManager microscopeManager;
        private readonly IPluginDescriptor pluginDescriptor;
        private readonly ISelectionService selectionService;
        private readonly IDispatcherService dispatcherService;
        private readonly ISystemLockService systemLockService;
        private readonly IConfigurationProvider configProvider;
        private readonly IDialogService dialogService;
        private readonly IJobDirector jobDirector;
        private readonly ITileLayerManager tileLayerManager;
        private readonly ILayerDataCache<LaAcquisitionParameters> tileLayerDataCache;

        /// <summary>
        /// Created lazily by their properties; the UpdateState call in the constructor is what
        /// first creates both.
        /// </summary>
        private RelayCommand applyGridSettingsToMicroscopeCommand;
        private RelayCommand applyMicroscopeSettingsToGridCommand;

        #endregion Fields

        #region Constructors

        public LayerTreeTileLayerContextMenuViewModel(
            IServiceFactory serviceFactory,
            ILaMicroscopeSettings appSettings,
            ILaMicroscopeManager microscopeManager,
            ITileLayerManager tileLayerManager,
            ILayerDataCache<LaAcquisitionParameters> tileLayerDataCache,
            IPluginDescriptor pluginDescriptor)
        {
            this.serviceFactory = serviceFactory;
            this.appSettings = appSettings;
            this.microscopeManager = microscopeManager;
            this.pluginDescriptor = pluginDescriptor;
            this.tileLayerManager = tileLayerManager;
            this.tileLayerDataCache = tileLayerDataCache;

            this.selectionService = serviceFactory.GetService<ISelectionService>();
            this.dispatcherService = serviceFactory.GetService<IDispatcherService>();
            this.systemLockService = serviceFactory.GetService<ISystemLockService>();
            this.jobDirector = serviceFactory.GetService<IJobDirector>();
            this.configProvider = serviceFactory.GetService<IConfigurationProvider>();
            this.dialogService = serviceFactory.GetService<IDialogService>();

            // All four sources share one handler, so any of them triggers a full recomputation of
            // both commands' enablement.
            selectionService.CurrentLayerChanged += EventHandlerUpdateState;
            systemLockService.IsLockedChanged += EventHandlerUpdateState;
            microscopeManager.IsConnectedChanged += EventHandlerUpdateState;
            this.jobDirector.StateChanged += EventHandlerUpdateState;

            // Sets enablement straight away so the menu is correct before any of the events fire.
            this.UpdateState();
        }

        #endregion Constructors

        #region Event Handlers

        /// <summary>
        /// The event arguments are ignored. BeginInvoke queues UpdateState on the dispatcher
        /// instead of running it inside the event raise.
        /// </summary>
        private void EventHandlerUpdateState(object sender, EventArgs e)
        {
            dispatcherService.BeginInvoke(this.UpdateState);
        }

        #endregion Event Handlers

        #region Methods

        /// <summary>
        /// Builds the conditions in layers. The base condition needs a connected microscope, no
        /// system lock and an idle job director. The layer must be an ITileLayer owned by this
        /// plugin and grant View permission. For example, a View-permitted tile layer of this
        /// plugin that already has acquired tiles enables grid-to-microscope but disables
        /// microscope-to-grid.
        /// </summary>
        private void UpdateState()
        {
            try
            {
                bool defaultEnabled = microscopeManager.IsConnected && !systemLockService.IsLocked && jobDirector.State == JobState.Idle;
                bool isTileLayer = selectionService.CurrentLayer is ITileLayer;
                ITileLayer currentLayer = selectionService.CurrentLayer as ITileLayer;
                // The && short-circuit keeps currentLayer from being dereferenced when the
                // selection is not a tile layer and the as cast gave null.
                bool selectedLayerIsValid = isTileLayer && pluginDescriptor.PluginGuid == currentLayer.PluginGuid;
                bool isReady = selectedLayerIsValid && selectionService.CurrentLayer.Permissions.HasFlag(LayerPermission.View);
                this.ApplyGridSettingsToMicroscopeCommand.SetCanExecute(defaultEnabled && selectedLayerIsValid && isReady);
                // The extra !HasAcquiredTiles condition keeps microscope settings from being
                // written into a layer that already holds acquired tiles. It sits after
                // selectedLayerIsValid, so currentLayer is non-null by the time it is read.
                this.ApplyMicroscopeSettingsToGridCommand.SetCanExecute(defaultEnabled && selectedLayerIsValid && !currentLayer.HasAcquiredTiles && isReady);
            }
            catch (Exception e)
            {
                // An exception is only logged. Any command not yet updated keeps its previous
                // enabled state.
                Log.WriteException($"Exception caught in LayerTreeTileLayerContextMenuViewModel.UpdateState", "InternalError", "LayerTreeTileLayerContextMenuViewModel", e);
            }
        }

        /// <summary>
        /// Queues the work on the thread pool so the command returns at once. All error handling
        /// sits in the worker method, because an unhandled exception on a pool thread would end the
        /// process.
        /// </summary>
        private void ApplyGridSettingsToMicroscopeOnThread()
        {
            ThreadPool.QueueUserWorkItem(o => this.ApplyGridSettingsToMicroscope());
        }

        private void ApplyGridSettingsToMicroscope()
        {
            try
            {
                // The selection is read when the work item runs, not when the menu item was
                // clicked.
                ITileLayer currentLayer = selectionService.CurrentLayer as ITileLayer;
                microscopeManager.ApplyTileSetDefinition(this, currentLayer);
            }
            catch (Exception e)
            {
                Log.WriteException("Exception caught in ApplyGridSettingsToMicroscope.", "InternalError", "LayerTreeTileLayerContextMenuViewModel", e);
                dialogService.ShowUnexpectedError("Unable to apply grid settings.", e);
            }
        }

        /// <summary>
        /// Unlike the grid-to-microscope action, this runs synchronously on the thread that
        /// executed the command.
        /// </summary>
        private void ApplyMicroscopeSettingsToGrid()
        {
            try
            {
                ITileLayer currentLayer = selectionService.CurrentLayer as ITileLayer;
                microscopeManager.ApplyMicroscopeSettings(currentLayer);
            }
            catch (Exception e)
            {
                Log.WriteException($"Exception caught in ApplyMicroscopeSettingsToGrid.", "InternalError", "LayerTreeTileLayerContextMenuViewModel", e);
                dialogService.ShowUnexpectedError("Unable to apply microscope settings.", e);
            }
        }

        #endregion Methods

        #region Commands

        /// <summary>
        /// Its action only schedules the thread-pool work; whether it is enabled is driven entirely
        /// by SetCanExecute calls from UpdateState.
        /// </summary>
        public RelayCommand ApplyGridSettingsToMicroscopeCommand
        {
            get
            {
                return applyGridSettingsToMicroscopeCommand ??
                       (applyGridSettingsToMicroscopeCommand = new RelayCommand(param =>
                       {
                           this.ApplyGridSettingsToMicroscopeOnThread();
                       }));
            }
        }

        public RelayCommand ApplyMicroscopeSettingsToGridCommand
        {
            get
            {
                return applyMicroscopeSettingsToGridCommand ??
                       (applyMicroscopeSettingsToGridCommand = new RelayCommand(param =>
                       {
                           this.ApplyMicroscopeSettingsToGrid();
                       }));
            }
        }

        #endregion Commands
    }
}
