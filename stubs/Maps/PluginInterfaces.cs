// Stand-in for the host application's plug-in interfaces (Maps.Plugins.Interfaces.*): layers,
// the microscope contract and the host services, each with a plain implementation that the host's
// part fills and that records what the plug-in asks of it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace Maps.Plugins.Interfaces
{
    public interface IPluginDescriptor
    {
        Guid PluginGuid { get; }
    }

    public class PluginDescriptor : IPluginDescriptor
    {
        public Guid PluginGuid { get; set; } = Guid.NewGuid();
    }

    [Flags]
    public enum LayerPermission
    {
        None = 0,
        View = 1
    }

    public interface ILayer
    {
        LayerPermission Permissions { get; }
    }

    public interface ITileLayer : ILayer
    {
        Guid Guid { get; }

        Guid PluginGuid { get; }

        bool HasAcquiredTiles { get; }

        int ReferenceChannelIndex { get; set; }

        uint Rows { get; set; }

        uint Columns { get; set; }

        double HorizontalOverlap { get; set; }

        double VerticalOverlap { get; set; }
    }

    /// <summary>A tile layer of the host's project; raises PropertyChanged when ReferenceChannelIndex is set.</summary>
    public class TileLayer : ITileLayer, INotifyPropertyChanged
    {
        private int referenceChannelIndex = -1;

        public LayerPermission Permissions { get; set; } = LayerPermission.View;

        public Guid Guid { get; } = Guid.NewGuid();

        public Guid PluginGuid { get; set; }

        public bool HasAcquiredTiles { get; set; }

        public int ReferenceChannelIndex
        {
            get { return referenceChannelIndex; }
            set
            {
                referenceChannelIndex = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ReferenceChannelIndex)));
            }
        }

        public uint Rows { get; set; } = 1;

        public uint Columns { get; set; } = 1;

        public double HorizontalOverlap { get; set; }

        public double VerticalOverlap { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    public interface ITileSetTemplate
    {
        ITileLayer TileLayer { get; }
    }

    public class TileSetTemplate : ITileSetTemplate
    {
        public ITileLayer TileLayer { get; set; } = new TileLayer();
    }

    public interface IMicroscopeManager
    {
        bool IsConnected { get; }

        event EventHandler IsConnectedChanged;
    }

    public interface ILiveImagingSource
    {
        bool IsRunning { get; }

        void Start();

        void Stop();
    }
}

namespace Maps.Plugins.Interfaces.Services
{
    public interface IDispatcherService
    {
        void Invoke(Action action);

        void BeginInvoke(Action action);
    }

    /// <summary>Like a UI dispatcher: Invoke runs at once; BeginInvoke queues until the host's loop pumps.</summary>
    public class DispatcherService : IDispatcherService
    {
        private readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();
        private readonly AutoResetEvent queued = new AutoResetEvent(false);

        public void Invoke(Action action) => action();

        public void BeginInvoke(Action action)
        {
            queue.Enqueue(action);
            queued.Set();
        }

        /// <summary>Runs the queued work, including work queued meanwhile.</summary>
        public void Pump()
        {
            Action action;
            while (queue.TryDequeue(out action))
            {
                action();
            }
        }

        /// <summary>Waits up to the timeout for work to be queued, then pumps.</summary>
        public void PumpWait(int millisecondsTimeout)
        {
            queued.WaitOne(millisecondsTimeout);
            Pump();
        }
    }

    public interface ISelectionService
    {
        ILayer CurrentLayer { get; }

        event EventHandler CurrentLayerChanged;
    }

    public class SelectionService : ISelectionService
    {
        private ILayer currentLayer;

        public ILayer CurrentLayer
        {
            get { return currentLayer; }
            set
            {
                currentLayer = value;
                CurrentLayerChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler CurrentLayerChanged;
    }

    public interface ISystemLockService
    {
        bool IsLocked { get; }

        event EventHandler IsLockedChanged;
    }

    public class SystemLockService : ISystemLockService
    {
        private bool isLocked;

        public bool IsLocked
        {
            get { return isLocked; }
            set
            {
                isLocked = value;
                IsLockedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler IsLockedChanged;
    }

    public interface IApplicationService
    {
        object CurrentProject { get; }
    }

    public class ApplicationService : IApplicationService
    {
        public object CurrentProject { get; set; }
    }

    /// <summary>The viewer's overlay objects; the plug-in only passes it on.</summary>
    public interface IViewerObjectsService
    {
    }
}

namespace Maps.Plugins.Interfaces.Services.LicenseService
{
    public interface ILicenseService
    {
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog
{
    public enum ButtonPreset
    {
        OK,
        OkCancel,
        YesNo
    }

    public enum DialogIcon
    {
        Error,
        Question
    }

    public enum Result
    {
        Ok,
        Cancel,
        Yes,
        No
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogService
{
    using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

    public interface IDialogService
    {
        Result ShowMessage(string title, string message, ButtonPreset buttons, DialogIcon dialogIcon);

        void ShowUnexpectedError(string message, Exception exception);
    }

    /// <summary>Records each dialog it is asked to show and answers messages with Answer.</summary>
    public class DialogService : IDialogService
    {
        private readonly List<string> shown = new List<string>();

        public Result Answer { get; set; } = Result.Ok;

        public List<string> Shown
        {
            get { lock (shown) return new List<string>(shown); }
        }

        public Result ShowMessage(string title, string message, ButtonPreset buttons, DialogIcon dialogIcon)
        {
            lock (shown) shown.Add(string.Format("{0} {1}: {2}", dialogIcon, title, message));
            return Answer;
        }

        public void ShowUnexpectedError(string message, Exception exception)
        {
            lock (shown) shown.Add(string.Format("Unexpected error: {0} {1}", message, exception.Message));
        }
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents
{
    public interface IProgressContentViewModel
    {
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog
{
    using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;

    public interface IProgressDialogViewModel<out T> where T : IProgressContentViewModel
    {
        bool IsCancelVisible { set; }

        void ShowDialog();

        void Close();
    }

    /// <summary>A modal progress dialog: ShowDialog pumps the dispatcher until Close is called.</summary>
    public class ProgressDialog : IProgressDialogViewModel<IProgressContentViewModel>
    {
        private readonly DispatcherService dispatcher;

        public ProgressDialog(DispatcherService dispatcher, string title, string message)
        {
            this.dispatcher = dispatcher;
            Title = title;
            Message = message;
        }

        public string Title { get; }

        public string Message { get; }

        public bool IsCancelVisible { get; set; } = true;

        public bool Shown { get; private set; }

        public bool Closed { get; private set; }

        public void ShowDialog()
        {
            Shown = true;
            while (!Closed)
            {
                dispatcher.PumpWait(100);
            }
        }

        public void Close() => Closed = true;
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService
{
    using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog;
    using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;

    public interface IDialogFactoryService
    {
        IProgressDialogViewModel<IProgressContentViewModel> CreateProgressDialog(string title, string message);
    }

    public class DialogFactoryService : IDialogFactoryService
    {
        private readonly DispatcherService dispatcher;

        public DialogFactoryService(DispatcherService dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        public List<ProgressDialog> Created { get; } = new List<ProgressDialog>();

        public IProgressDialogViewModel<IProgressContentViewModel> CreateProgressDialog(string title, string message)
        {
            var dialog = new ProgressDialog(dispatcher, title, message);
            Created.Add(dialog);
            return dialog;
        }
    }
}
