/*
 * Drives the plug-in's panels and menus through their view models, as a view would. Each test
 * builds a fresh Host, changes host or instrument state, and then calls Dispatcher.Pump before
 * asserting, so that work posted to the dispatcher has run first. Commands are read through
 * Host.Get and executed directly. Where a command hands work to the thread pool, Host.WaitFor
 * polls the instrument's action log. The checks cover the connection, lock and selection rules and
 * the limits on tile-set input.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Rendario.Applications.Perseus.Plugin.LA.ViewModels;
using Rendario.Types;
using Maps.Plugins.Interfaces;
using Maps.Plugins.ViewModels;
using Xunit;

namespace Rendario.Applications.Perseus.Plugin.LA.Tests
{
    public class PanelTests
    {
        [Fact]
        public void InfoBoardsComeFromTheInstrumentTakeTheirOwnMessagesAndFollowTheConnection()
        {
            var host = new Host(connected: false);
            var boards = new InfoBoardsOperatorViewModel(host.Dispatcher, host.Instrument);
            Assert.True(boards.InfoBoardsVisible);
            Assert.Equal(new[] { "Stage", "Vacuum" }, boards.InfoBoards.Select(board => board.Label));
            Assert.False(boards.Enabled);

            // Board index 2 reaches the second board, InfoBoards[1], while the first board keeps a
            // null message.
            host.Instrument.PostInfoBoardMessage(2, "1e-5 mbar");
            host.Dispatcher.Pump();
            Assert.Null(boards.InfoBoards[0].Message);
            Assert.Equal("1e-5 mbar", boards.InfoBoards[1].Message);

            // Connecting after construction enables the panel and marks every board connected.
            host.Instrument.IsConnected = true;
            host.Dispatcher.Pump();
            Assert.True(boards.Enabled);
            Assert.All(boards.InfoBoards, board => Assert.True(board.Connected));

            // An empty board list from the instrument hides the panel of a newly built view model.
            host.Instrument.InfoBoards = new InfoBoardDescription[0];
            Assert.False(new InfoBoardsOperatorViewModel(host.Dispatcher, host.Instrument).InfoBoardsVisible);
        }

        [Fact]
        public void PredefinedExperimentsRunAndEditFromTheMenuAndFollowTheLock()
        {
            var host = new Host();
            var experiments = host.Plugin.CreateMainMenu().PredefinedExperimentsViewModel;
            Assert.True(experiments.IsRunExperimentsEnabled);
            // Headers show each name with its underscore doubled, the way a menu header shows a
            // literal underscore, while the queued job carries the plain name.
            Assert.Equal(new[] { "Overview__Scan", "Time__Lapse" }, experiments.ExperimentsMenuItems.Cast<object>().Select(item => Host.Get(item, "Header")));
            // The second experiment's submenu: item 0 is Run and item 1 is Edit.
            var items = (IList)Host.Get(experiments.ExperimentsMenuItems[1], "MenuItems");
            var run = (RelayCommand)Host.Get(items[0], "Command");
            var edit = (RelayCommand)Host.Get(items[1], "Command");
            Assert.Equal("Run", Host.Get(items[0], "Header"));

            run.Execute(Host.Get(items[0], "CommandParameter"));
            Assert.Equal("Time_Lapse", Assert.IsType<LaExperimentAcquisitionJob>(Assert.Single(host.Jobs.QueuedJobs)).ExperimentName);
            edit.Execute(Host.Get(items[1], "CommandParameter"));
            // Edit reaches the instrument from the thread pool, so the test polls the action log.
            Host.WaitFor(() => host.Instrument.Actions.Contains("EditPredefinedExperiment Time_Lapse"));

            // Locking the system disables both Run and Edit once the dispatcher has been pumped.
            host.Lock.IsLocked = true;
            host.Dispatcher.Pump();
            Assert.False(run.CanExecute(null));
            Assert.False(edit.CanExecute(null));
            host.Lock.IsLocked = false;
            host.Dispatcher.Pump();
            Assert.True(run.CanExecute(null));

            // A list rebuilt while locked starts with its commands disabled.
            host.Lock.IsLocked = true;
            // Assigning a new list rebuilds the menu from the instrument.
            host.Instrument.PredefinedExperiments = new[] { "Only" };
            host.Dispatcher.Pump();
            var only = Assert.Single(experiments.ExperimentsMenuItems.Cast<object>());
            Assert.Equal("Only", Host.Get(only, "Header"));
            Assert.False(((RelayCommand)Host.Get(((IList)Host.Get(only, "MenuItems"))[0], "Command")).CanExecute(null));
        }

        [Fact]
        public void MainMenuSetsTheInstrumentsSparseTileSetting()
        {
            var host = new Host();
            // The setting is static and shared across tests, so it is reset before the menu is
            // created.
            LaMicroscopeManager.SparseTilesViaPrivateEngine = false;
            var menu = host.Plugin.CreateMainMenu();

            // The menu's property writes straight through to the static setting, in both
            // directions.
            menu.SparseTilesViaPrivateEngine = true;
            Assert.True(LaMicroscopeManager.SparseTilesViaPrivateEngine);
            menu.SparseTilesViaPrivateEngine = false;
            Assert.False(LaMicroscopeManager.SparseTilesViaPrivateEngine);
        }

        [Fact]
        public void ViewerSnapshotHereTakesTheStagePositionFromItsParameter()
        {
            var host = new Host();
            var menu = host.Plugin.CreateViewerContextMenu();
            Assert.True(menu.SnapshotHereCommand.CanExecute(null));

            // The coordinates are read with a dot in a culture whose decimal separator is a comma.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // A valid pair, an empty string and an unparsable pair are sent in turn.
                menu.SnapshotHereCommand.Execute("0.001;-0.002");
                menu.SnapshotHereCommand.Execute("");
                menu.SnapshotHereCommand.Execute("one;two");
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            // The three calls queue only two jobs: one has no stage position, the other holds the
            // parsed coordinates, and one error dialog is shown.
            var jobs = host.Jobs.QueuedJobs.Cast<LaSnapshotJob>().ToList();
            Assert.Equal(2, jobs.Count);
            Assert.Null(jobs[0].StagePosition);
            var position = jobs[1].StagePosition.Value;
            // Compared to six decimal places, so 0.001 m survives the round trip.
            Assert.Equal(0.001, position.X.Meters, 6);
            Assert.Equal(-0.002, position.Y.Meters, 6);
            Assert.Equal(new[] { "Error Error grabbing: Cannot grab snapshot" }, host.Dialogs.Shown);

            // Disconnecting disables the command.
            host.Instrument.IsConnected = false;
            host.Dispatcher.Pump();
            Assert.False(menu.SnapshotHereCommand.CanExecute(null));
        }

        [Fact]
        public void LayerTreeMenuServesOnlyThisPluginsViewableTileLayers()
        {
            var host = new Host();
            var menu = host.Plugin.CreateLayerTreeTileLayerContextMenu();
            // Nothing is selected yet, so the command cannot run.
            Assert.False(menu.ApplyGridSettingsToMicroscopeCommand.CanExecute(null));

            // The layer belongs to this plug-in because its PluginGuid matches the descriptor's.
            var layer = new TileLayer { PluginGuid = host.Descriptor.PluginGuid };
            host.Selection.CurrentLayer = layer;
            host.Dispatcher.Pump();
            Assert.True(menu.ApplyGridSettingsToMicroscopeCommand.CanExecute(null));
            Assert.True(menu.ApplyMicroscopeSettingsToGridCommand.CanExecute(null));

            menu.ApplyGridSettingsToMicroscopeCommand.Execute(null);
            menu.ApplyMicroscopeSettingsToGridCommand.Execute(null);
            // Both commands log an action that names the layer's Guid.
            Host.WaitFor(() => host.Instrument.Actions.Contains("ApplyTileSetDefinition " + layer.Guid));
            Assert.Contains("ApplyMicroscopeSettings " + layer.Guid, host.Instrument.Actions);

            // The same layer is assigned again so that the selection change is seen; once tiles
            // are acquired, only grid-to-microscope stays available.
            layer.HasAcquiredTiles = true;
            host.Selection.CurrentLayer = layer;
            host.Dispatcher.Pump();
            Assert.True(menu.ApplyGridSettingsToMicroscopeCommand.CanExecute(null));
            Assert.False(menu.ApplyMicroscopeSettingsToGridCommand.CanExecute(null));

            // A layer of this plug-in without permissions is refused.
            host.Selection.CurrentLayer = new TileLayer { PluginGuid = host.Descriptor.PluginGuid, Permissions = LayerPermission.None };
            host.Dispatcher.Pump();
            Assert.False(menu.ApplyGridSettingsToMicroscopeCommand.CanExecute(null));

            // A layer owned by another plug-in disables both commands.
            host.Selection.CurrentLayer = new TileLayer { PluginGuid = Guid.NewGuid() };
            host.Dispatcher.Pump();
            Assert.False(menu.ApplyGridSettingsToMicroscopeCommand.CanExecute(null));
            Assert.False(menu.ApplyMicroscopeSettingsToGridCommand.CanExecute(null));
        }

        [Fact]
        public void TileSetTemplateKeepsTheTileCountAndOverlapWithinLimits()
        {
            var template = new TileSetTemplate();
            var panel = new Host().Plugin.CreateTileSetTemplate(template);

            // With 40 rows the column maximum is 250, so 250 is accepted and 251 is rejected.
            panel.Rows = 40;
            Assert.Equal(250u, panel.ColumnsMax);
            panel.Columns = 250;
            Assert.Throws<ValidationException>(() => panel.Columns = 251);
            // Rejected values never reach the template, which keeps 40 rows and 250 columns.
            Assert.Throws<ValidationException>(() => panel.Rows = 0);
            Assert.Equal(40u, template.TileLayer.Rows);
            Assert.Equal(250u, template.TileLayer.Columns);

            // A Percentage of 80 is stored on the layer as the fraction 0.8.
            panel.OverlapHorizontal = new Percentage(80);
            Assert.Equal(0.8, template.TileLayer.HorizontalOverlap, 9);
            // Both 81 and -1 are rejected, so the vertical overlap stays 0.
            Assert.Throws<ValidationException>(() => panel.OverlapVertical = new Percentage(81));
            Assert.Throws<ValidationException>(() => panel.OverlapVertical = new Percentage(-1));
            Assert.Equal(0, template.TileLayer.VerticalOverlap);
        }
    }
}
