/*
 * Runs the plug-in without the host and prints a report. The order of steps matters. First it
 * registers the services and publishes them, then it creates LaPlugin, connects the instrument and
 * builds the panels. Next it reads each panel's state and clicks every command. It prints what
 * reached the jobs, dialogs, boards and instrument only after a bounded wait for work done off
 * this thread. Show and Click both ask CanExecute first. Get reads the menu items, whose type is
 * not referenced here, by reflection.
 */
using System;
using System.Collections;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Rendario.Applications.Perseus.Plugin.LA.ViewModels;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Common.Services.ServiceContainer;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogService;

namespace Rendario.Applications.Perseus.Plugin.LA.Example
{
    /// <summary>
    /// Does the host's part: fills the services, opens a project, starts the plug-in with its
    /// simulated instrument, shows the panels that run here, clicks each command once and prints
    /// what the host and the instrument received.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var dispatcher = new DispatcherService();
            var dialogs = new DialogService();
            var jobs = new JobDirector();
            var selection = new SelectionService();
            // The dialog factory, the info boards and the service registry all get this one
            // dispatcher object.
            var dialogFactory = new DialogFactoryService(dispatcher);
            var services = new ServiceFactory()
                .Add<IDispatcherService>(dispatcher)
                .Add<IDialogService>(dialogs)
                .Add<IJobDirector>(jobs)
                .Add<ISystemLockService>(new SystemLockService())
                .Add<ISelectionService>(selection)
                .Add<IApplicationService>(new ApplicationService { CurrentProject = "Project 1" })
                .Add<IDialogFactoryService>(dialogFactory);
            // The factory is also published through the static MapsServices.Factory before the
            // plug-in exists, so anything the plug-in builds that reads that property finds these
            // same services.
            MapsServices.Factory = services;
            var descriptor = new PluginDescriptor();

            // LaPlugin's constructor creates the instrument manager and the layer-data cache, so
            // the instrument is taken from the plug-in rather than built here.
            var plugin = new LaPlugin(services, descriptor);
            var instrument = plugin.MicroscopeManager;
            // SimulatedLiveImagingSource.Start throws InvalidOperationException while the
            // instrument is not connected. Connecting here, before any panel or click, keeps the
            // live-imaging click from failing.
            instrument.IsConnected = true;

            var toolbar = plugin.CreateToolbar();
            // The info boards as MicroscopeControlsViewModel builds them; that panel needs WPF.
            var infoBoards = new InfoBoardsOperatorViewModel(dispatcher, instrument);
            var experiments = plugin.CreateMainMenu().PredefinedExperimentsViewModel;
            var viewerMenu = plugin.CreateViewerContextMenu();
            var layerMenu = plugin.CreateLayerTreeTileLayerContextMenu();
            // The layer gets the PluginGuid of the descriptor the plug-in was built with, which
            // ties it to this plug-in for the layer menu below.
            var layer = new TileLayer { PluginGuid = descriptor.PluginGuid };
            selection.CurrentLayer = layer;
            var template = plugin.CreateTileSetTemplate(new TileSetTemplate());
            dispatcher.Pump();

            Console.WriteLine("Toolbar:");
            Show("Snapshot", toolbar.SnapshotCommand);
            Show("Live imaging", toolbar.ToggleLiveImagingCommand);
            Show("Import NavCam", toolbar.ImportNavCamCommand);
            Show("Reset interlock", toolbar.ResetInterlockCommand);
            Console.WriteLine("  reset interlock button shown: {0}", toolbar.ResetInterlockVisible);
            foreach (var button in toolbar.CustomButtons.Buttons)
            {
                Console.WriteLine("  custom button {0} '{1}': {2}", button.Tag, button.ToolTip, button.IsEnabled ? "enabled" : "disabled");
            }
            Console.WriteLine("Info boards (shown: {0}):", infoBoards.InfoBoardsVisible);
            foreach (var board in infoBoards.InfoBoards)
            {
                Console.WriteLine("  {0}: active {1}, connected {2}", board.Label, board.Active, board.Connected);
            }
            Console.WriteLine("Predefined experiments (enabled: {0}):", experiments.IsRunExperimentsEnabled);
            foreach (var item in experiments.ExperimentsMenuItems)
            {
                // Each top-level item is printed as its Header followed by the Headers of its
                // MenuItems, joined with ", ".
                Console.WriteLine("  {0}: {1}", Get(item, "Header"), string.Join(", ", ((IEnumerable)Get(item, "MenuItems")).Cast<object>().Select(sub => Get(sub, "Header"))));
            }
            Console.WriteLine("Viewer context menu:");
            Show("Snapshot here", viewerMenu.SnapshotHereCommand);
            Console.WriteLine("Layer tree menu for this plug-in's tile layer:");
            Show("Apply grid settings to microscope", layerMenu.ApplyGridSettingsToMicroscopeCommand);
            Show("Apply microscope settings to grid", layerMenu.ApplyMicroscopeSettingsToGridCommand);
            // Both values are read back from the view model, so the line shows what it kept of 40
            // and 250, beside ColumnsMax and the overlap range.
            template.Rows = 40;
            template.Columns = 250;
            Console.WriteLine("Tile template: {0} rows x {1} columns (columns at most {2}), overlap {3} to {4}",
                template.Rows, template.Columns, template.ColumnsMax, template.OverlapMin, template.OverlapMax);

            Console.WriteLine();
            Console.WriteLine("Clicking each command once.");
            // Every command goes through Click, so a disabled one is skipped without a message and
            // only enabled commands leave traces in the report.
            Click(toolbar.SnapshotCommand, null);
            Click(toolbar.ToggleLiveImagingCommand, null);
            Click(toolbar.ImportNavCamCommand, null);
            Click(toolbar.ResetInterlockCommand, null);
            foreach (var button in toolbar.CustomButtons.Buttons)
            {
                Click(button.CustomButtonPressCommand, null);
            }
            foreach (var item in experiments.ExperimentsMenuItems)
            {
                foreach (var sub in (IEnumerable)Get(item, "MenuItems"))
                {
                    // Each submenu item runs its own Command with the CommandParameter that the
                    // item carries.
                    Click((ICommand)Get(sub, "Command"), Get(sub, "CommandParameter"));
                }
            }
            // Only this click passes a parameter: a string of two numbers separated by ';'. The
            // queued snapshot's StagePosition, printed below, shows how the menu read it.
            Click(viewerMenu.SnapshotHereCommand, "0.001;-0.002");
            Click(layerMenu.ApplyGridSettingsToMicroscopeCommand, null);
            Click(layerMenu.ApplyMicroscopeSettingsToGridCommand, null);
            // Tag 2 is the board the instrument labels "Vacuum". The message goes out through
            // InfoBoardChanged, and the dispatcher is pumped again before the boards are read.
            instrument.PostInfoBoardMessage(2, "Vacuum ready");
            dispatcher.Pump();
            // Custom buttons, experiment edits and grid settings reach the instrument from the thread pool.
            SpinWait.SpinUntil(() => instrument.Actions.Count >= 8, 5000);

            // The wait above returns after 5000 ms even if fewer than eight actions have arrived,
            // and it does not throw, so the report prints whatever was recorded by then.
            Console.WriteLine();
            Console.WriteLine("Jobs preempted on the job director, first to run first:");
            foreach (var job in jobs.QueuedJobs)
            {
                var snapshot = job as LaSnapshotJob;
                var experiment = job as LaExperimentAcquisitionJob;
                // A null StagePosition means the current stage position. Coordinates print in
                // metres with at most six decimals, so 0.001 prints as 0.001 and -0.002 as -0.002.
                Console.WriteLine(snapshot != null
                    ? string.Format("  snapshot at {0}, focus option {1}, {2} time frame(s)", snapshot.StagePosition.HasValue
                        ? string.Format("x {0:0.######} m, y {1:0.######} m", snapshot.StagePosition.Value.X.Meters, snapshot.StagePosition.Value.Y.Meters)
                        : "the current stage position", snapshot.AcquisitionParameters.FocusOption, snapshot.AcquisitionParameters.TimeFrames)
                    : "  predefined experiment " + experiment.ExperimentName);
            }
            Console.WriteLine("Progress dialogs: {0}", string.Join(", ", dialogFactory.Created.Select(dialog => string.Format("'{0}' shown {1}, closed {2}", dialog.Message, dialog.Shown, dialog.Closed))));
            Console.WriteLine("Dialogs shown: {0}", dialogs.Shown.Count == 0 ? "none" : string.Join("; ", dialogs.Shown));
            Console.WriteLine("Info board messages: {0}", string.Join(", ", infoBoards.InfoBoards.Select(board => board.Label + " '" + board.Message + "'")));
            Console.WriteLine("Instrument: live stream running {0}; actions:", instrument.LiveStreamIsRunning);
            // Actions hands back a copy taken under the instrument's lock, so Record calls from
            // other threads cannot change the list during this loop.
            foreach (var action in instrument.Actions)
            {
                Console.WriteLine("  " + action);
            }
        }

        private static void Show(string name, ICommand command)
        {
            // CanExecute is asked with a null parameter, so a command whose state depends on its
            // parameter shows as it would for null.
            Console.WriteLine("  {0}: {1}", name, command.CanExecute(null) ? "enabled" : "disabled");
        }

        /// <summary>Clicks as the host's UI does: only an enabled command runs.</summary>
        private static void Click(ICommand command, object parameter)
        {
            if (command.CanExecute(parameter))
            {
                command.Execute(parameter);
            }
        }

        /// <summary>Reads a property as a view's binding does.</summary>
        private static object Get(object item, string property)
        {
            // GetProperty finds only a public instance property with this exact name. If there is
            // none it gives null, and GetValue then throws NullReferenceException.
            return item.GetType().GetProperty(property).GetValue(item);
        }
    }
}
