/*
 * Backs one length input field: it holds a value and its Min/Max bounds, raises change
 * notifications, and registers three validation rules on the base class's Rules. SetCommand fills
 * the field by calling a caller-supplied method and assigning its result. Changes to Value, Min or
 * Max also call an optional impact delegate so the owner can react. IsEnabled and Visibility only
 * notify.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Windows.Input;

using Rendario.Types;

using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.Validation.Base;

namespace Rendario.Applications.Perseus.Plugin.LA.ViewModels
{
  public sealed class LengthViewModel : ValidationViewModelBase, IDisposable
  {
    private readonly ValidationDelegateMethod validationDelegate;
    private readonly ValidateImpactDelegateMethod<string> validateImpactValueDelegate;
    private readonly string name;
    private readonly IDialogService dialogService;
    private Length nValue;
    /// <summary>
    /// Both bounds start at Length.Zero, so until the owner sets them only a value equal to zero
    /// passes the range rule.
    /// </summary>
    private Length min = Length.Zero;
    private Length max = Length.Zero;
    private readonly RelayCommand setCommand;
    private bool isEnabled = true;
    private System.Windows.Visibility visibility = System.Windows.Visibility.Visible;

    public delegate Length LengthSetDelegateMethod();
    public delegate void ValidationDelegateMethod();
    public delegate bool ValidateImpactDelegateMethod<T1>(out T1 errorMessage);

    public LengthViewModel(
        string name,
        Length initialValue,
        IDialogService dialogService,
        LengthSetDelegateMethod setMethod,
        ValidationDelegateMethod validationDelegate,
        ValidateImpactDelegateMethod<string> validateImpactValueDelegate = null)
    {
      this.dialogService = dialogService;
      this.name = name;
      this.nValue = initialValue;
      this.validationDelegate = validationDelegate;
      this.validateImpactValueDelegate = validateImpactValueDelegate;

      this.setCommand =
        new RelayCommand(
          param =>
          {
            this.Set(setMethod);
          },
          null);

      this.CreateValidationRules();
    }

    /// <summary>
    /// Each rule pairs a message factory with a predicate keyed to Value; the messages embed the
    /// field name, so the name "Spacing" gives "Spacing is required."
    /// </summary>
    private void CreateValidationRules()
    {
      this.Rules
          .Add(nameof(this.Value),
               () => $"{this.name} is required.",
               () => this.Value != null);

      this.Rules
          .Add(
               nameof(this.Value),
               () => $"{this.name} must be between {this.Min} and {this.Max}",
               () => this.Value <= this.Max && this.Value >= this.Min);

      // The owner's delegate signals failure by throwing ValidationException, and that exception's
      // message becomes the error text. The delegate is called once for the predicate and again
      // for the message. Other exception types are not caught here.
      this.Rules
          .Add(nameof(this.Value),
               () =>
               {
                 try
                 {
                   this.validationDelegate();
                   return "Validation error";
                 }
                 catch (Maps.Plugins.ViewModels.ValidationException e)
                 {
                   return e.Message;
                 }
               },
               () =>
               {
                 try
                 {
                   this.validationDelegate();
                   return true;
                 }
                 catch (Maps.Plugins.ViewModels.ValidationException)
                 {
                   return false;
                 }
               });
    }

    /// <summary>
    /// Assigns through the Value property, so notification and the impact delegate run. If the
    /// supplied method throws, the value is left unchanged and the error is shown in a dialog
    /// naming the field.
    /// </summary>
    private void Set(LengthSetDelegateMethod method)
    {
      try
      {
        this.Value = method();
      }
      catch (Exception exception)
      {
        this.dialogService.ShowUnexpectedError("Error setting " + this.name, exception);
      }
    }

    public Length Value
    {
      get
      {
        return this.nValue;
      }
      set
      {
        // Equal values return early, so a no-op assignment runs neither the notification nor the
        // impact delegate.
        if (this.nValue != value)
        {
          this.nValue = value;
          this.OnPropertyChanged(nameof(this.Value));

          string errorMessage;
          // The impact delegate's message and result are not read here; it runs only for its
          // effect on the owner.
          this.validateImpactValueDelegate?.Invoke(out errorMessage);
        }
      }
    }

    public Length Min
    {
      get
      {
        return this.min;
      }
      set
      {
        if (this.min != value)
        {
          this.min = value;
          // A new bound can make the current value fall out of range, so the impact delegate runs
          // here as it does for Value.
          this.OnPropertyChanged(nameof(this.Min));

          string errorMessage;
          this.validateImpactValueDelegate?.Invoke(out errorMessage);
        }
      }
    }

    public Length Max
    {
      get
      {
        return this.max;
      }
      set
      {
        if (this.max != value)
        {
          this.max = value;
          this.OnPropertyChanged(nameof(this.Max));

          string errorMessage;
          this.validateImpactValueDelegate?.Invoke(out errorMessage);
        }
      }
    }

    public ICommand SetCommand
    {
      get
      {
        return this.setCommand;
      }
    }
    public bool IsEnabled
    {
      get
      {
        return this.isEnabled;
      }
      set
      {
        if (this.isEnabled != value)
        {
          this.isEnabled = value;
          this.OnPropertyChanged(nameof(this.IsEnabled));
        }
      }
    }

    public System.Windows.Visibility Visibility
    {
      get
      {
        return this.visibility;
      }
      set
      {
        if (this.visibility != value)
        {
          this.visibility = value;
          this.OnPropertyChanged(nameof(this.Visibility));
        }
      }
    }

    public void Dispose()
    {
    }
  }
}
