// Stand-in for the host application's view-model framework (Maps.Plugins.ViewModels.*,
// Maps.Plugins.Manager): the view-model bases, the relay command, validation rules, messaging, the
// tile set edit panel's base and the layer data cache. Plain: no views, no real debouncing.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Input;
using Maps.Common.Services.ServiceContainer;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Manager;
using Maps.Plugins.ViewModels.Messaging;
using Maps.Plugins.ViewModels.Validation.Base;

namespace Maps.Plugins.Manager
{
    /// <summary>The host's limits for a tile set; the plug-in only hands them on.</summary>
    public class TileSetLimits
    {
    }

    public interface ITileLayerManager
    {
        TileSetLimits GetLimits(ITileLayer tileLayer);
    }

    public interface ILayerDataCache<T>
    {
        T GetOrCreateParameters(ITileLayer tileLayer);
    }

    /// <summary>Keeps one parameters object per tile layer, created on first request.</summary>
    public class LayerDataCache<T> : ILayerDataCache<T> where T : new()
    {
        private readonly Dictionary<Guid, T> parameters = new Dictionary<Guid, T>();

        public T GetOrCreateParameters(ITileLayer tileLayer)
        {
            T value;
            if (!parameters.TryGetValue(tileLayer.Guid, out value))
            {
                parameters[tileLayer.Guid] = value = new T();
            }
            return value;
        }
    }
}

namespace Maps.Plugins.ViewModels
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class RelayCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Predicate<object> canExecute;
        private bool enabled = true;

        public RelayCommand(Action<object> execute) : this(execute, null)
        {
        }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => enabled && (canExecute == null || canExecute(parameter));

        public void Execute(object parameter) => execute(parameter);

        public void SetCanExecute(bool value)
        {
            if (enabled != value)
            {
                enabled = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>Thrown by a setter to have the view show the message beside the field.</summary>
    public class ValidationException : Exception
    {
        public ValidationException(string message) : base(message)
        {
        }
    }

    public class TileSetLockFieldsViewModel
    {
        public double TileHfw { get; set; }
    }

    /// <summary>
    /// The host's tile set edit panel: it follows the tile layer and the system lock, and shows the
    /// working-distance interpolation points on the viewer.
    /// </summary>
    public class TileSetEditViewModel : ValidationViewModelBase, IDisposable
    {
        protected readonly IEventAggregator eventAggregator;
        private readonly IDispatcherService dispatcherService;
        private readonly ISystemLockService systemLockService;
        private bool canEditAcquisitionParameters;
        private RelayCommand applySettingsFromMicroscopeCommand;

        public TileSetEditViewModel(IServiceFactory serviceFactory, IMicroscopeManager microscopeManager, ITileLayer tileLayer, TileSetLimits limits)
        {
            eventAggregator = serviceFactory.GetService<IEventAggregator>();
            dispatcherService = serviceFactory.GetService<IDispatcherService>();
            systemLockService = serviceFactory.GetService<ISystemLockService>();
            CurrentTileLayer = tileLayer;
            if (tileLayer is INotifyPropertyChanged notifying)
            {
                notifying.PropertyChanged += CurrentTileLayer_PropertyChanged;
            }
        }

        public ITileLayer CurrentTileLayer { get; }

        public bool CanEditAcquisitionParameters
        {
            get { return canEditAcquisitionParameters; }
            private set
            {
                if (canEditAcquisitionParameters != value)
                {
                    canEditAcquisitionParameters = value;
                    OnPropertyChanged(nameof(CanEditAcquisitionParameters));
                }
            }
        }

        public bool TileHFWLocked { get; set; }

        public TileSetLockFieldsViewModel TileSetLockFieldsVm { get; } = new TileSetLockFieldsViewModel();

        public Pen FocusMarkerPen { get; set; }

        public Brush FocusLabelBrush { get; set; }

        /// <summary>The interpolation data whose points the viewer shows, or null.</summary>
        public object ShownWDInterpolation { get; private set; }

        public RelayCommand ApplySettingsFromMicroscopeCommand =>
            applySettingsFromMicroscopeCommand ?? (applySettingsFromMicroscopeCommand = new RelayCommand(param => ApplySettingsFromMicroscope()));

        protected void Debounce()
        {
            dispatcherService.BeginInvoke(UpdateState);
        }

        protected virtual void UpdateState()
        {
            CanEditAcquisitionParameters = CurrentTileLayer != null && !CurrentTileLayer.HasAcquiredTiles && !systemLockService.IsLocked;
        }

        protected virtual void OnCurrentTileLayerPropertyChanged(string propertyName)
        {
        }

        protected virtual void ApplySettingsFromMicroscope()
        {
            UpdateState();
        }

        protected void ShowWDInterpolation(IViewerObjectsService viewerObjectsService, object interpolationData, ITileLayer tileLayer)
        {
            ShownWDInterpolation = interpolationData;
        }

        protected void HideWDInterpolation(IViewerObjectsService viewerObjectsService)
        {
            ShownWDInterpolation = null;
        }

        private void CurrentTileLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnCurrentTileLayerPropertyChanged(e.PropertyName);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && CurrentTileLayer is INotifyPropertyChanged notifying)
            {
                notifying.PropertyChanged -= CurrentTileLayer_PropertyChanged;
            }
        }
    }
}

namespace Maps.Plugins.ViewModels.Validation.Base
{
    using Maps.Plugins.ViewModels;

    public class ValidationRules
    {
        private readonly List<Tuple<string, Func<string>, Func<bool>>> rules = new List<Tuple<string, Func<string>, Func<bool>>>();

        /// <summary>Adds a rule for the property; the predicate is true when the value is valid.</summary>
        public void Add(string propertyName, Func<string> errorMessage, Func<bool> predicate)
        {
            rules.Add(Tuple.Create(propertyName, errorMessage, predicate));
        }

        internal List<string> Validate(string propertyName)
        {
            return rules.Where(rule => rule.Item1 == propertyName && !rule.Item3()).Select(rule => rule.Item2()).ToList();
        }
    }

    /// <summary>
    /// Evaluates a property's rules each time it changes, before PropertyChanged is raised, and
    /// keeps the failing messages.
    /// </summary>
    public class ValidationViewModelBase : ViewModelBase
    {
        private readonly Dictionary<string, List<string>> errors = new Dictionary<string, List<string>>();

        public ValidationRules Rules { get; } = new ValidationRules();

        public bool HasErrors => errors.Count > 0;

        public event EventHandler ErrorsChanged;

        public List<string> GetAllErrors() => errors.Values.SelectMany(messages => messages).Distinct().ToList();

        protected override void OnPropertyChanged(string propertyName)
        {
            var failing = Rules.Validate(propertyName);
            List<string> previous;
            errors.TryGetValue(propertyName, out previous);
            if (!(previous ?? new List<string>()).SequenceEqual(failing))
            {
                if (failing.Count == 0)
                {
                    errors.Remove(propertyName);
                }
                else
                {
                    errors[propertyName] = failing;
                }
                ErrorsChanged?.Invoke(this, EventArgs.Empty);
            }
            base.OnPropertyChanged(propertyName);
        }
    }
}

namespace Maps.Plugins.ViewModels.Messaging
{
    public class ValidationUpdated
    {
        public ValidationUpdated(Guid layerGuid, List<string> errors)
        {
            LayerGuid = layerGuid;
            Errors = errors;
        }

        public Guid LayerGuid { get; }

        public List<string> Errors { get; }
    }

    public interface IEventAggregator
    {
        void PublishOnCurrentThread(object message);
    }

    /// <summary>Keeps each message published, in order.</summary>
    public class EventAggregator : IEventAggregator
    {
        public List<object> Published { get; } = new List<object>();

        public void PublishOnCurrentThread(object message) => Published.Add(message);
    }
}
