/*
 * Holds one instrument manager and one layer-data cache for the plug-in's lifetime. It hands them,
 * with the service factory and the descriptor, to each panel view model it builds on request.
 * Every Create call returns a new view model, so panels from separate calls share the instrument
 * and the cache but no view-model state.
 */
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Rendario.Applications.Perseus.Plugin.LA.ViewModels;
using Maps.Common.Services.ServiceContainer;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Manager;

namespace Rendario.Applications.Perseus.Plugin.LA
{
    /// <summary>
    /// The plug-in as the host creates it: it owns the instrument and the tile layers' acquisition
    /// parameters, and builds each panel when the host asks for it.
    /// </summary>
    public class LaPlugin
    {
        private readonly IServiceFactory serviceFactory;
        private readonly IPluginDescriptor pluginDescriptor;

        public LaPlugin(IServiceFactory serviceFactory, IPluginDescriptor pluginDescriptor)
        {
            this.serviceFactory = serviceFactory;
            this.pluginDescriptor = pluginDescriptor;
            // Created once and never replaced, so every panel works with the same instrument;
            // Program reads it back from here to connect it.
            MicroscopeManager = new LaMicroscopeManager();
            // One cache shared by the microscope controls, the layer context menu and the tile-set
            // editor.
            LayerDataCache = new LayerDataCache<LaAcquisitionParameters>();
        }

        public LaMicroscopeManager MicroscopeManager { get; }

        public ILayerDataCache<LaAcquisitionParameters> LayerDataCache { get; }

        public ToolbarViewModel CreateToolbar()
        {
            return new ToolbarViewModel(serviceFactory, MicroscopeManager, MicroscopeManager.LiveImaging, MicroscopeManager.NavCam);
        }

        public MicroscopeControlsViewModel CreateMicroscopeControls()
        {
            return new MicroscopeControlsViewModel(serviceFactory, MicroscopeManager, LayerDataCache);
        }

        public PluginMainMenuViewModel CreateMainMenu()
        {
            // The same manager object fills two of the menu's parameters.
            return new PluginMainMenuViewModel(serviceFactory, MicroscopeManager, MicroscopeManager, pluginDescriptor);
        }

        public ViewerContextMenuViewModel CreateViewerContextMenu()
        {
            return new ViewerContextMenuViewModel(serviceFactory, MicroscopeManager, pluginDescriptor);
        }

        public LayerTreeTileLayerContextMenuViewModel CreateLayerTreeTileLayerContextMenu()
        {
            // The tile layer manager is looked up in the factory on each call, not once when the
            // plug-in is built.
            return new LayerTreeTileLayerContextMenuViewModel(serviceFactory, MicroscopeManager, MicroscopeManager,
                serviceFactory.GetService<ITileLayerManager>(), LayerDataCache, pluginDescriptor);
        }

        public TileSetEditViewModel CreateTileSetEdit(ITileLayer tileLayer)
        {
            // The editor receives the single tile layer it edits and the plug-in's Guid taken from
            // the descriptor.
            return new TileSetEditViewModel(MicroscopeManager, serviceFactory.GetService<ITileLayerManager>(), serviceFactory,
                tileLayer, LayerDataCache, pluginDescriptor.PluginGuid);
        }

        public TileSetTemplateViewModel CreateTileSetTemplate(ITileSetTemplate tileSetTemplate)
        {
            // Only the host's template goes in; this view model gets no instrument, cache or
            // services.
            return new TileSetTemplateViewModel(tileSetTemplate);
        }
    }
}
