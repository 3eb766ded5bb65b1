/*
 * Edits the z-stack settings of an acquisition (plane count, focus start, end and midpoint, and
 * spacing) and writes the values back into the LaAcquisitionParameters object passed in. Each
 * value lives in its own field view model. That field's store callback first runs the current
 * IZStackConfigBehavior, a strategy that SetZStackOption picks from the chosen ZStackOption, then
 * copies the value into the parameters. Error changes from every field are forwarded through one
 * ErrorsChanged event, and HasErrors and GetAllErrors combine the fields' errors. Focus limits
 * come from the microscope manager when one is given, and helper getters correct the stage's
 * current focus so a stack fits inside those limits.
 */
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Rendario.Types;
using Maps.Common.Utils.Logging;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Applications.Perseus.Plugin.LA.ViewModels
{
    public sealed class ZStackConfigViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Settings object handed in by the caller; the store callbacks and SetZStackOption write
        /// edited values into it.
        /// </summary>
        private LaAcquisitionParameters acquisitionParameters;
        /// <summary>
        /// Strategy for the selected ZStackOption. A new one is created on every SetZStackOption
        /// call, and it stays null until Initialize reaches that call; while it is null the
        /// validation callbacks skip it and report valid.
        /// </summary>
        private IZStackConfigBehavior currentBehavior;
        private readonly ILaMicroscopeManager laMicroscopeManager;
        private readonly IDialogService dialogService;
        private bool canEditAcquisitionParameters;
        /// <summary>
        /// Entries count how many store callbacks are in progress. Each callback adds one before
        /// running the behavior and removes one in a finally block, so the count returns to its
        /// previous value even if validation throws.
        /// </summary>
        private List<object> ignorePropertyChanged = new List<object>();

        private NumberFieldViewModel planes;
        private LengthViewModel focusStart;
        private LengthViewModel focusEnd;
        private LengthViewModel focusMidpoint;
        private LengthViewModel spacing;

        /// <summary>
        /// The manager may be null; Initialize then falls back to focus limits of zero to one
        /// metre.
        /// </summary>
        public ZStackConfigViewModel(ILaMicroscopeManager laMicroscopeManager,
                        IDialogService dialogService,
                        LaAcquisitionParameters acquisitionParameters)
        {
            this.laMicroscopeManager = laMicroscopeManager;
            this.dialogService = dialogService;
            this.acquisitionParameters = acquisitionParameters;

            Initialize();
        }

        private void Initialize()
        {
            try
            {
                // Defaults apply when the parameters are unset: 15 mm start, 10 planes (a stored
                // count of zero counts as unset) and 1 µm spacing.
                Length focusStart = this.acquisitionParameters.FocusStart ?? new Length(15, LinearUnit.Millimeters);
                int numPlanes = this.acquisitionParameters.NumberOfPlanes == 0 ? 10 : this.acquisitionParameters.NumberOfPlanes;
                Length spacing = this.acquisitionParameters.Spacing ?? new Length(1, LinearUnit.Micrometers);
                ZStackOption zStackOption = this.acquisitionParameters.ZStackOption;

                Length focusMinLimit = null != laMicroscopeManager ? this.laMicroscopeManager.FocusLimits.Min.ToRendarioType() : Length.Zero;
                Length focusMaxLimit = null != laMicroscopeManager ? this.laMicroscopeManager.FocusLimits.Max.ToRendarioType() : new Length(1, LinearUnit.Meters);

                // Until Spacing is assigned at the end of this block, GetIsPlanesValid and
                // GetIsSpacingValid report valid.
                Planes = new NumberFieldViewModel("Planes", numPlanes, ValidateAndStorePlanes, GetIsPlanesValid) { Max = 200 };
                Planes.ErrorsChanged += NumberLengthVm_ErrorsChanged;

                FocusStart = new LengthViewModel("Focus Start", focusStart, this.dialogService, GetAdjustedStartFocus, ValidateAndStoreFocusStart, null) { Min = focusMinLimit, Max = focusMaxLimit };
                FocusStart.ErrorsChanged += NumberLengthVm_ErrorsChanged;

                // End is derived rather than loaded: planes − 1 gaps of spacing above the start,
                // e.g. 15 mm + 9 × 1 µm = 15.009 mm. The midpoint below averages the two to
                // 15.0045 mm.
                Length dif = spacing * (numPlanes - 1);
                FocusEnd = new LengthViewModel("Focus End", FocusStart.Value + dif, this.dialogService, GetAdjustedEndFocus, ValidateAndStoreFocusEnd, null) { Min = focusMinLimit, Max = focusMaxLimit };
                FocusEnd.ErrorsChanged += NumberLengthVm_ErrorsChanged;

                FocusMidpoint = new LengthViewModel("Focus Midpoint", (FocusStart.Value + FocusEnd.Value) / 2, this.dialogService, GetLimitCorrectionFocus, ValidateAndStoreFocusMidpoint, null) { Min = focusMinLimit, Max = focusMaxLimit };
                FocusMidpoint.ErrorsChanged += NumberLengthVm_ErrorsChanged;

                // Spacing has its own fixed range of 0.02–200 µm instead of the focus limits, and
                // GetNyquistZStep is passed as its value getter.
                Spacing = new LengthViewModel("Spacing", spacing, this.dialogService,  GetNyquistZStep, ValidateAndStoreSpacing, GetIsSpacingValid) { Min = new Length(0.02, LinearUnit.Micrometers), Max = new Length(200, LinearUnit.Micrometers) };
                Spacing.ErrorsChanged += NumberLengthVm_ErrorsChanged;

                // At start-up only the midpoint field is shown.
                FocusStart.Visibility = System.Windows.Visibility.Collapsed;
                FocusEnd.Visibility = System.Windows.Visibility.Collapsed;
                FocusMidpoint.Visibility = System.Windows.Visibility.Visible;

                // Passing initializing as true keeps the loaded values: no focus is read from the
                // stage and nothing is written back to the parameters.
                SetZStackOption(zStackOption,true);
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, which can leave later field view models
                // null; GetAllErrors and Dispose check for that.
                Log.WriteException("Exception in initialize", "InternalError", "ZStackConfigViewModel", ex);
            }
        }

        /// <summary>
        /// Re-raises any field's error change with this view model as sender, so listeners can
        /// query HasErrors or GetAllErrors again.
        /// </summary>
        private void NumberLengthVm_ErrorsChanged(object sender, EventArgs e)
        {
            this.ErrorsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// True when any of the five field view models reports errors.
        /// </summary>
        public bool HasErrors
        {
            get
            {
                return this.Planes.HasErrors || FocusEnd.HasErrors || FocusStart.HasErrors || FocusMidpoint.HasErrors || Spacing.HasErrors;
            }
        }

        public event EventHandler ErrorsChanged;

        /// <summary>
        /// Union removes duplicates, so a message reported by two fields appears once. Order
        /// follows planes, start, end, midpoint, spacing, with each message kept at its first
        /// occurrence. Null fields are skipped.
        /// </summary>
        public List<string> GetAllErrors()
        {
            List<string> errors = new List<string>();

            if (this.Planes != null)
            {
                errors = errors.Union(Planes.GetAllErrors()).ToList();
            }

            if (this.FocusStart != null)
            {
                errors = errors.Union(FocusStart.GetAllErrors()).ToList();
            }

            if (this.FocusEnd != null)
            {
                errors = errors.Union(FocusEnd.GetAllErrors()).ToList();
            }

            if (this.FocusMidpoint != null)
            {
                errors = errors.Union(FocusMidpoint.GetAllErrors()).ToList();
            }

            if (this.Spacing != null)
            {
                errors = errors.Union(Spacing.GetAllErrors()).ToList();
            }

            return errors;
        }

        public bool CanEditAcquisitionParameters
        {
            get
            {
                return canEditAcquisitionParameters;
            }
            set
            {
                if (this.canEditAcquisitionParameters != value)
                {
                    this.canEditAcquisitionParameters = value;
                    OnPropertyChanged("CanEditAcquisitionParameters");
                }
            }
        }

        /// <summary>
        /// Runs when Planes is stored: the behavior validates first, then the count is copied into
        /// the parameters.
        /// </summary>
        private void ValidateAndStorePlanes()
        {
            if (Planes != null)
            {
                try
                {
                    ignorePropertyChanged.Add(false);
                    currentBehavior?.ValidatePlanes();
                    acquisitionParameters.NumberOfPlanes = Planes.Value;
                }
                finally
                {
                    ignorePropertyChanged.RemoveAt(0);
                }
            }
        }

        private void ValidateAndStoreFocusStart()
        {
            if (this.FocusStart != null)
            {
                try
                {
                    ignorePropertyChanged.Add(false);
                    currentBehavior?.ValidateFocusStart();

                    // The stored start is the lower of start and end, so a reversed range still
                    // records the bottom of the stack: start 20 mm with end 15 mm stores 15 mm.
                    // With no end value, the start is stored as entered.
                    if (FocusEnd.Value != null)
                    {
                        acquisitionParameters.FocusStart = FocusStart.Value < FocusEnd.Value ? FocusStart.Value : FocusEnd.Value;
                    }
                    else
                    {
                        acquisitionParameters.FocusStart = FocusStart.Value;
                    }
                }
                finally
                {
                    ignorePropertyChanged.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// End and midpoint have no matching parameter, so only the behavior is run here.
        /// </summary>
        private void ValidateAndStoreFocusEnd()
        {
            try
            {
                ignorePropertyChanged.Add(false);
                currentBehavior?.ValidateFocusEnd();
            }
            finally
            {
                ignorePropertyChanged.RemoveAt(0);
            }
        }

        private void ValidateAndStoreFocusMidpoint()
        {
            try
            {
                ignorePropertyChanged.Add(false);
                currentBehavior?.ValidateFocusMidpoint();
            }
            finally
            {
                ignorePropertyChanged.RemoveAt(0);
            }
        }

        private void ValidateAndStoreSpacing()
        {
            if (this.Spacing != null)
            {
                try
                {
                    ignorePropertyChanged.Add(false);
                    currentBehavior?.ValidateSpacing();
                    acquisitionParameters.Spacing = Spacing.Value;
                }
                finally
                {
                    ignorePropertyChanged.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Reports valid while Spacing is unassigned or no behavior is chosen; otherwise the
        /// behavior decides and supplies the message.
        /// </summary>
        private bool GetIsSpacingValid(out string errorMessage)
        {
            errorMessage = null;
            return this.Spacing == null || currentBehavior == null || currentBehavior.IsSpacingValid(out errorMessage);
        }

        /// <summary>
        /// Uses the same fallbacks as GetIsSpacingValid, including the Spacing check, and then
        /// defers to the behavior's plane check.
        /// </summary>
        private bool GetIsPlanesValid(out string errorMessage)
        {
            errorMessage = null;
            return this.Spacing == null || currentBehavior == null || currentBehavior.IsPlanesValid(out errorMessage);
        }

        /// <summary>
        /// Value getter for the Spacing field: the manager's Nyquist step, converted to a Length.
        /// </summary>
        private Length GetNyquistZStep()
        {
            return this.laMicroscopeManager.GetNyquistZStep().ToRendarioType();
        }

        /// <summary>
        /// Value getter for FocusEnd: the current stage focus, raised so that at least one minimum
        /// spacing step fits above the lower limit. With a limit of 0 and a 0.02 µm minimum
        /// spacing, a focus of 0.01 µm becomes 0.02 µm.
        /// </summary>
        private Length GetAdjustedEndFocus()
        {
            Length focus = GetCurrentFocus();
            if (focus < FocusStart.Min + Spacing.Min)
            {
                focus = FocusStart.Min + Spacing.Min;
            }
            return focus;
        }

        /// <summary>
        /// Value getter for FocusStart: the current stage focus, capped one minimum spacing step
        /// below the upper limit. With a 1 m limit, the result is at most 1 m − 0.02 µm.
        /// </summary>
        private Length GetAdjustedStartFocus()
        {
            Length focus = GetCurrentFocus();
            if (focus > this.FocusEnd.Max - Spacing.Min)
            {
                focus = FocusEnd.Max - Spacing.Min;
            }
            return focus;
        }

        private Length GetCurrentFocus()
        {
            return this.laMicroscopeManager.CurrentFocus.ToRendarioType();
        }

        /// <summary>
        /// Keeps the midpoint far enough from the limits for half the stack to fit on either side.
        /// The threshold uses planes × spacing / 2, but the correction uses (planes + 1) × spacing
        /// / 2, which adds half a step of margin. Example: lower limit 0, 10 planes and 1 µm
        /// spacing give a 5 µm threshold, so a focus of 3 µm moves to 5.5 µm. Near an upper limit
        /// of 1 m, the focus moves to 1 m − 5.5 µm.
        /// </summary>
        private Length GetLimitCorrectionFocus()
        {
            Length focus = GetCurrentFocus();
            if (focus < FocusStart.Min + (Planes.Value * Spacing.Value / 2))
            {
                focus = FocusStart.Min + ((Planes.Value + 1) * Spacing.Value / 2);
            }
            else if (focus > FocusEnd.Max - (Planes.Value * Spacing.Value / 2))
            {
                focus = FocusEnd.Max - ((Planes.Value + 1) * Spacing.Value / 2);
            }
            return focus;
        }

        /// <summary>
        /// Plane count for a thickness is the number of gaps plus one, truncated unless the
        /// fraction exceeds 0.99, which absorbs floating-point error. 10 µm at 3 µm gives 4.33, so
        /// 4 planes; 3 µm at 1 µm, if computed as 3.9999999, becomes 4 instead of 3. Abs makes a
        /// reversed range give the same count.
        /// </summary>
        internal static int GetNumPlanes(Length stackThickness, Length spacing)
        {
            double numPlanes = Math.Abs(stackThickness / spacing) + 1;
            double remainder = numPlanes - Math.Truncate(numPlanes);

            if (remainder > 0.99)
            {
                numPlanes++;
            }
            return (int)numPlanes;
        }

        /// <summary>
        /// This setter and the field view model setters below notify only when a different instance
        /// is assigned.
        /// </summary>
        public NumberFieldViewModel Planes
        {
            get
            {
                return this.planes;
            }
            set
            {
                if (this.planes != value)
                {
                    this.planes = value;
                    OnPropertyChanged("Planes");
                }
            }
        }

        public LengthViewModel FocusStart
        {
            get
            {
                return this.focusStart;
            }
            set
            {
                if (this.focusStart != value)
                {
                    this.focusStart = value;
                    OnPropertyChanged("FocusStart");
                }
            }
        }

        public LengthViewModel FocusEnd
        {
            get
            {
                return this.focusEnd;
            }
            set
            {
                if (this.focusEnd != value)
                {
                    this.focusEnd = value;
                    OnPropertyChanged("FocusEnd");
                }
            }
        }

        public LengthViewModel FocusMidpoint
        {
            get
            {
                return this.focusMidpoint;
            }
            set
            {
                if (this.focusMidpoint != value)
                {
                    this.focusMidpoint = value;
                    OnPropertyChanged("FocusMidpoint");
                }
            }
        }

        public LengthViewModel Spacing
        {
            get
            {
                return this.spacing;
            }
            set
            {
                if (this.spacing != value)
                {
                    this.spacing = value;
                    OnPropertyChanged("Spacing");
                }
            }
        }

        private ZStackOption zStackOption;
        /// <summary>
        /// Setting the same option does nothing; otherwise SetZStackOption swaps the behavior and
        /// raises the change.
        /// </summary>
        public ZStackOption ZStackOption
        {
            get
            {
                return this.zStackOption;
            }
            set
            {
                if (this.zStackOption != value)
                {
                    SetZStackOption(value);
                }
            }
        }

        private void SetZStackOption(ZStackOption value, bool initializing = false)
        {
            // The old option is captured before assignment so the seeding step below can tell
            // whether the user is leaving NoAdjustment.
            ZStackOption originalStackOption = zStackOption;
            this.zStackOption = value;

            // Each call creates a new behavior bound to this view model: PlaneAdjustment gets the
            // relative one, SpecifyRange the absolute one, and any other value the no-adjustment
            // one.
            switch (value)
            {
                case ZStackOption.PlaneAdjustment:
                    this.currentBehavior = new RelativeZStackConfigBehavior(this);
                    break;
                case ZStackOption.SpecifyRange:
                    this.currentBehavior = new AbsoluteZStackConfigBehavior(this);
                    break;
                default:
                    this.currentBehavior = new NoZStackConfigBehavior(this);
                    break;
            }

            if (!initializing)
            {
                // The stack is seeded from the stage only when leaving NoAdjustment. Plane
                // adjustment centres on the limit-corrected focus, and range mode starts at the
                // raw current focus. Switching between the two adjusted modes keeps the existing
                // values.
                if (originalStackOption == ZStackOption.NoAdjustment)
                {
                    if (this.zStackOption == ZStackOption.PlaneAdjustment)
                    {
                        FocusMidpoint.SetCommand.Execute(GetLimitCorrectionFocus());
                    }
                    else if (this.zStackOption == ZStackOption.SpecifyRange)
                    {
                        FocusStart.SetCommand.Execute(GetCurrentFocus());
                    }
                }

                // This is written after seeding, so the parameters hold the values that seeding
                // produced. During initialization it is skipped so the loaded values stand.
                acquisitionParameters.ZStackOption = this.zStackOption;
                acquisitionParameters.FocusStart = FocusStart.Value;
                acquisitionParameters.NumberOfPlanes = Planes.Value;
                acquisitionParameters.Spacing = Spacing.Value;
            }
            // The change is raised in both cases, so bindings also pick up the option set during
            // Initialize.
            OnPropertyChanged("ZStackOption");
        }

        /// <summary>
        /// Fixed, read-only list of choices offered for the option selector.
        /// </summary>
        private IList<ZStackOption> availableZStackOptions = new List<ZStackOption>
        {
            ZStackOption.NoAdjustment,
            ZStackOption.PlaneAdjustment,
            ZStackOption.SpecifyRange
        }.AsReadOnly();

        public IList<ZStackOption> AvailableZStackOptions
        {
            get
            {
                return this.availableZStackOptions;
            }
            private set
            {
                if (this.availableZStackOptions != value)
                {
                    this.availableZStackOptions = value;
                    OnPropertyChanged("AvailableZStackOptions");
                }
            }
        }

        /// <summary>
        /// Removing the forwarding handler stops each field's event from referencing this view
        /// model. The four length fields are then disposed, while Planes is only detached.
        /// </summary>
        public void Dispose()
        {
            if (Planes != null)
            {
                Planes.ErrorsChanged -= NumberLengthVm_ErrorsChanged;
            }
            if (FocusEnd != null)
            {
                FocusEnd.ErrorsChanged -= NumberLengthVm_ErrorsChanged;
                FocusEnd.Dispose();
            }
            if (FocusStart != null)
            {
                FocusStart.ErrorsChanged -= NumberLengthVm_ErrorsChanged;
                FocusStart.Dispose();
            }
            if (FocusMidpoint != null)
            {
                FocusMidpoint.ErrorsChanged -= NumberLengthVm_ErrorsChanged;
                FocusMidpoint.Dispose();
            }
            if (Spacing != null)
            {
                Spacing.ErrorsChanged -= NumberLengthVm_ErrorsChanged;
                Spacing.Dispose();
            }
        }
    }
}
