/*
 * Backs an integer input field with step-up and step-down commands, bounds defaulting to 2 and
 * 100, and a range rule on the base class's Rules. Increment and Decrement move the value by one
 * only while it stays inside the bounds. The instance listens to its own PropertyChanged, and
 * after each Value change it calls the owner's validation delegate when the base reports no
 * errors, so the owner can recompute dependent fields.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.Validation.Base;

namespace Rendario.Applications.Perseus.Plugin.LA.ViewModels
{
  public sealed class NumberFieldViewModel : ValidationViewModelBase
  {
    public delegate bool ValidateImpactDelegateMethod<T1>(out T1 errorMessage);

    private readonly ValidateImpactDelegateMethod<string> validateImpactValueDelegate;
    private readonly string name;
    private int nValue;
    private int min = 2;
    private int max = 100;
    private Visibility visibility = Visibility.Visible;
    private readonly RelayCommand incrementCommand;
    private readonly RelayCommand decrementCommand;
    /// <summary>
    /// Reuses LengthViewModel's parameterless delegate type; it must be non-null because each Value
    /// change calls it directly.
    /// </summary>
    private LengthViewModel.ValidationDelegateMethod validationDelegate;

    private bool isEnabled = true;

    public NumberFieldViewModel(
        string name,
        int initialValue,
        LengthViewModel.ValidationDelegateMethod validationDelegate,
        ValidateImpactDelegateMethod<string> validateImpactValueDelegate = null)
    {
      this.name = name;
      this.nValue = initialValue;
      this.validationDelegate = validationDelegate;
      this.validateImpactValueDelegate = validateImpactValueDelegate;

      this.incrementCommand =
        new RelayCommand(
          param =>
          {
            this.Increment();
          },
          null);

      this.decrementCommand =
        new RelayCommand(
          param =>
          {
            this.Decrement();
          },
          null);

      // Listening to its own event ties owner validation to every source of a Value change,
      // whether a binding, a command or the owner itself.
      this.PropertyChanged += this.NumberFieldViewModel_PropChanged;

      this.CreateValidationRules();
    }

    private void CreateValidationRules()
    {
      this.Rules
          .Add(
               nameof(this.Value),
               () => $"{this.name} must be between {this.Min} and {this.Max}",
               () => this.Value <= this.Max && this.Value >= this.Min);
    }

    private void NumberFieldViewModel_PropChanged(object sender, PropertyChangedEventArgs e)
    {
      // Skipped while the base class reports errors, so the owner is not asked to recompute from a
      // value it has flagged.
      if (e.PropertyName == nameof(this.Value) && !this.HasErrors)
      {
        this.validationDelegate();
      }
    }

    public int Value
    {
      get
      {
        return this.nValue;
      }
      set
      {
        // The setter does not clamp; an out-of-range value is stored and reported only by the
        // range rule.
        if (this.nValue != value)
        {
          this.nValue = value;
          this.OnPropertyChanged(nameof(this.Value));
        }
      }
    }

    public int Min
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
          this.OnPropertyChanged(nameof(this.Min));
        }
      }
    }

    public int Max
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
        }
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

    public Visibility Visibility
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

    private void Increment()
    {
      // The strict comparison stops at Max: with Max 100, a value of 99 becomes 100 and a value of
      // 100 stays. A value already above Max is not moved.
      if (this.Value < this.Max)
      {
        this.Value++;
      }
    }

    public ICommand IncrementCommand
    {
      get
      {
        return this.incrementCommand;
      }
    }

    private void Decrement()
    {
      // Mirrors Increment: with the default Min of 2, the value steps down to 2 and no further.
      if (this.Value > this.Min)
      {
        this.Value--;
      }
    }

    public ICommand DecrementCommand
    {
      get
      {
        return this.decrementCommand;
      }
    }
  }
}
