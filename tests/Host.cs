/*
 * Builds the host side that every test starts from. It creates the service objects, registers each
 * under its interface in a ServiceFactory, and publishes that factory through the static
 * MapsServices.Factory. It then constructs LaPlugin with the factory and a descriptor, and sets
 * the instrument's connection. Because that factory and other statics are shared, the assembly
 * attribute below runs the tests one at a time.
 */
using System;
using System.Threading;
using Rendario.Applications.Perseus.Plugin.LA;
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Common.Services.ServiceContainer;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rendario.Applications.Perseus.Plugin.LA.Tests
{
    /// <summary>The host's part: the host services, an open project and the plug-in with its instrument connected.</summary>
    internal class Host
    {
        public readonly DispatcherService Dispatcher = new DispatcherService();
        public readonly DialogService Dialogs = new DialogService();
        public readonly JobDirector Jobs = new JobDirector();
        public readonly SystemLockService Lock = new SystemLockService();
        public readonly SelectionService Selection = new SelectionService();
        /// <summary>
        /// A non-null CurrentProject stands for an open project; the toolbar's snapshot command is
        /// disabled while it is null.
        /// </summary>
        public readonly ApplicationService Application = new ApplicationService { CurrentProject = new object() };
        public readonly DialogFactoryService DialogFactory;
        public readonly PluginDescriptor Descriptor = new PluginDescriptor();
        public readonly LaPlugin Plugin;

        public Host(bool connected = true)
        {
            // Built in the constructor because it needs the Dispatcher field already created.
            DialogFactory = new DialogFactoryService(Dispatcher);
            var services = new ServiceFactory()
                .Add<IDispatcherService>(Dispatcher)
                .Add<IDialogService>(Dialogs)
                .Add<IJobDirector>(Jobs)
                .Add<ISystemLockService>(Lock)
                .Add<ISelectionService>(Selection)
                .Add<IApplicationService>(Application)
                .Add<IDialogFactoryService>(DialogFactory);
            // Set before the plug-in is constructed, and replaced by each new Host.
            MapsServices.Factory = services;
            Plugin = new LaPlugin(services, Descriptor);
            // Runs after Plugin exists, since Instrument reads Plugin.MicroscopeManager.
            Instrument.IsConnected = connected;
        }

        public LaMicroscopeManager Instrument => Plugin.MicroscopeManager;

        /// <summary>Waits for work that a panel hands to the thread pool.</summary>
        public static void WaitFor(Func<bool> condition)
        {
            // SpinUntil gives up after 5000 ms and returns false, which fails the test.
            Assert.True(SpinWait.SpinUntil(condition, 5000));
        }

        /// <summary>Reads a property as a view's binding does.</summary>
        public static object Get(object item, string property)
        {
            // A misspelled property name makes GetProperty return null and the call throw.
            return item.GetType().GetProperty(property).GetValue(item);
        }
    }
}
