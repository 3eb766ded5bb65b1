/*
 * Shows one information board whose label and tag are fixed at creation. It listens to the
 * manager's InfoBoardChanged event, takes only messages carrying its own tag and applies them on
 * the dispatcher. Active comes from the board description and Connected is set by the owning
 * operator; both raise notifications only on real changes.
 */
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.ViewModels;
using System;

namespace Rendario.Applications.Perseus.Plugin.LA.ViewModels
{
    public class InfoBoardViewModel : ViewModelBase
    {
        private readonly int tag;
        private readonly IDispatcherService dispatcherService;

        private string message;
        private bool active;
        private bool connected;

        public InfoBoardViewModel(String label, int tag, bool active, IDispatcherService dispatcherService, ILaMicroscopeManager manager)
        {
            this.tag = tag;
            this.dispatcherService = dispatcherService;
            Label = label;
            Active = active;
            manager.InfoBoardChanged += manager_InfoBoardChanged;
        }

        public String Label { get; private set; }
        public String Message 
        {
            get
            {
                return message;
            }
            set 
            {
                if (message != value)
                {
                    message = value;
                    OnPropertyChanged("Message");
                }
            }
        }

        public bool Active 
        {
            get
            {
                return active;
            }
            set
            {
                if (active != value)
                {
                    active = value;
                    OnPropertyChanged("Active");
                }
            }
        }

        public bool Connected
        {
            get
            {
                return connected;
            }
            internal set
            {
                if (connected != value)
                {
                    connected = value;
                    OnPropertyChanged("Connected");
                }
            }
        }

        void manager_InfoBoardChanged(object sender, InfoBoardChangedEventArgs e)
        {
            // Every board receives every event, so this tag filter is what routes a message to the
            // right board.
            if (tag == e.Tag)
            {
                // The update is queued through the dispatcher, so Message changes and notifies on
                // the dispatcher's thread rather than on the event's thread.
                this.dispatcherService.BeginInvoke(() => { Message = e.Message; });
            }
        }
    }
}
