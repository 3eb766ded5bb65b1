/*
 * Builds the information-board view models from the microscope manager's board descriptions and
 * tracks whether the microscope is connected. The list is built at construction and rebuilt each
 * time the connection comes up, and InfoBoardsVisible tells whether it has any entries. Connection
 * changes are marshalled through the dispatcher before the update, so the collection and flags
 * change on the dispatcher's thread. On a disconnect the old boards remain, marked as not
 * connected.
 */
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.ViewModels;
using System;
using System.Collections.ObjectModel;

namespace Rendario.Applications.Perseus.Plugin.LA.ViewModels
{
    public class InfoBoardsOperatorViewModel : ViewModelBase
    {
        private readonly IDispatcherService dispatcherService;
        private readonly ILaMicroscopeManager microscopeManager;

        private ReadOnlyObservableCollection<InfoBoardViewModel> infoBoards;
        private bool infoBoardsVisible;
        private bool enabled;


        public InfoBoardsOperatorViewModel(IDispatcherService dispatcherService, ILaMicroscopeManager manager)
        {
            this.dispatcherService = dispatcherService;
            microscopeManager = manager;
            manager.IsConnectedChanged += manager_IsConnectedChanged;
            // Passing true builds the boards regardless of the connection, so InfoBoards is set
            // before any connection change is handled.
            UpdateState(true);
        }

        void manager_IsConnectedChanged(object sender, EventArgs e)
        {
            // The event may be raised on any thread; BeginInvoke queues the update, which reads
            // IsConnected when it runs, not when the event fired.
            dispatcherService.BeginInvoke(() =>
                {
                    UpdateState(microscopeManager.IsConnected);
                });
        }

        private void UpdateState(bool setBoards)
        {
            if (setBoards)
            {
                ObservableCollection<InfoBoardViewModel> boards = new ObservableCollection<InfoBoardViewModel>();
                if (microscopeManager.InfoBoards != null)
                {
                    foreach (InfoBoardDescription board in microscopeManager.InfoBoards)
                    {
                        boards.Add(new InfoBoardViewModel(board.Label, board.Tag, board.Active, dispatcherService, this.microscopeManager));
                    }
                }
                InfoBoards = new ReadOnlyObservableCollection<InfoBoardViewModel>(boards);
                // An empty or null description list hides the boards.
                InfoBoardsVisible = boards.Count > 0;
            }
            Enabled = microscopeManager.IsConnected;

            // Each board's Connected flag follows the manager on every update, whether or not the
            // list was rebuilt.
            foreach (InfoBoardViewModel infoBoard in InfoBoards)
            {
                infoBoard.Connected = microscopeManager.IsConnected;
            }
        }

        public ReadOnlyObservableCollection<InfoBoardViewModel> InfoBoards
        {
            get 
            {
                return infoBoards;
            }
            set
            {
                if (infoBoards != value)
                {
                    infoBoards = value;
                    OnPropertyChanged("InfoBoards");
                }
            }
        }

        public bool InfoBoardsVisible
        {
            get 
            {
                return infoBoardsVisible;
            }
            set
            {
                if (infoBoardsVisible != value)
                {
                    infoBoardsVisible = value;
                    OnPropertyChanged("InfoBoardsVisible");
                }
            }
        }

        public bool Enabled
        {
            get 
            {
                return enabled;
            }
            set
            {
                if (enabled != value)
                {
                    enabled = value;
                    OnPropertyChanged("Enabled");
                }
            }
        }
    }
}
