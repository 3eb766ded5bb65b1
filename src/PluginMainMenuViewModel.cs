/*
 * Backs the plugin's main menu: it exposes the PredefinedExperimentsViewModel and a toggle that
 * mirrors the static LaMicroscopeManager.SparseTilesViaPrivateEngine setting. The constructor
 * copies the static value in, and the setter writes every change back, so the toggle and the
 * type-wide setting stay equal.
 */
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Maps.Common.Services.ServiceContainer;
using Maps.Plugins.Interfaces;
using Maps.Plugins.ViewModels;

namespace Rendario.Applications.Perseus.Plugin.LA.ViewModels
{
    /// <summary>
    /// PluginMainMenu view model.
    /// </summary>
    public class PluginMainMenuViewModel : ViewModelBase
    {
        #region private fields

        private readonly IServiceFactory serviceFactory;

        private readonly ILaMicroscopeSettings laMicroscopeSettings;

        private readonly ILaMicroscopeManager microscopeManager;

        private bool sparseTilesViaPrivateEngine;

        #endregion private fields

        #region constructor

        public PluginMainMenuViewModel(IServiceFactory serviceFactory, ILaMicroscopeSettings laMicroscopeSettings, ILaMicroscopeManager microscopeManager, IPluginDescriptor pluginDescriptor)
        {
            this.serviceFactory = serviceFactory;
            this.laMicroscopeSettings = laMicroscopeSettings;
            this.microscopeManager = microscopeManager;

            // Goes through the setter: if the static value is true, the field changes from false,
            // the same value is written back and PropertyChanged is raised.
            this.SparseTilesViaPrivateEngine = LaMicroscopeManager.SparseTilesViaPrivateEngine;

            this.PredefinedExperimentsViewModel = new PredefinedExperimentsViewModel(serviceFactory, microscopeManager);
        }
        #endregion constructor

        #region public properties

        public PredefinedExperimentsViewModel PredefinedExperimentsViewModel { get; private set; }

        public bool SparseTilesViaPrivateEngine
        {
            get { return this.sparseTilesViaPrivateEngine; }
            set
            {
                if (this.sparseTilesViaPrivateEngine != value)
                {
                    this.sparseTilesViaPrivateEngine = value;
                    // The value lives on the LaMicroscopeManager type, not on the instance held in
                    // microscopeManager, so it applies to every user of that type.
                    LaMicroscopeManager.SparseTilesViaPrivateEngine = value;
                    this.OnPropertyChanged(nameof(SparseTilesViaPrivateEngine));
                }
            }
        }
        #endregion public properties
    }
}
