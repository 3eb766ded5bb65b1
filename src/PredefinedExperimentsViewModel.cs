/*
 * Builds the menu of predefined experiments offered by the connected microscope. Each experiment
 * gets one entry with Run and Edit sub-entries, and their commands carry the experiment name. The
 * list is rebuilt whenever the manager's connection or experiment list changes, and lock changes
 * enable or disable every existing command. Both kinds of event are queued on the dispatcher
 * before the menu is touched. Run preempts with an acquisition job through the job director, while
 * Edit runs on a thread-pool thread; failures of either are logged and shown as an
 * unexpected-error dialog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

using Rendario.Applications.Perseus.Plugin.LA.Manager;

using Maps.Common.Services.ServiceContainer;
using Maps.Common.Utils.Logging;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels;

namespace Rendario.Applications.Perseus.Plugin.LA.ViewModels
{
  public class PredefinedExperimentsViewModel : ViewModelBase
  {
    private readonly IServiceFactory serviceFactory;
    private readonly ILaMicroscopeManager microscopeManager;

    /// <summary>
    /// Each rebuild replaces this list instead of changing it in place, and bindings learn of the
    /// new list through a change notification for ExperimentsMenuItems.
    /// </summary>
    private List<MenuItemViewModel> experimentsMenuItems = new List<MenuItemViewModel>();
    private bool isRunExperimentsEnabled;
    private readonly ISystemLockService systemLockService;

    public PredefinedExperimentsViewModel(IServiceFactory serviceFactory, ILaMicroscopeManager microscopeManager)
    {
      this.microscopeManager = microscopeManager;
      this.serviceFactory = serviceFactory;
      this.systemLockService = serviceFactory.GetService<ISystemLockService>();

      // Both manager events lead to the same full rebuild.
      this.microscopeManager.IsConnectedChanged += this.microscopeManager_SomethingChanged;
      this.microscopeManager.PredefinedExperimentsChanged += this.microscopeManager_SomethingChanged;

      this.systemLockService.IsLockedChanged += this.systemLockService_IsLockedChanged;

      this.InitExperiments();
    }

    private void microscopeManager_SomethingChanged(object sender, EventArgs e)
    {
      // The rebuild is queued through the dispatcher service instead of running in the handler, so
      // it does not run on the thread that raised the event.
      this.serviceFactory.GetService<IDispatcherService>()
          .BeginInvoke(this.InitExperiments);
    }

    private void systemLockService_IsLockedChanged(object sender, EventArgs e)
    {
      if (!this.systemLockService.IsLocked)
      {
        this.serviceFactory.GetService<IDispatcherService>()
            .BeginInvoke(this.EnableExistingExperiments);
      }
      else
      {
        this.serviceFactory.GetService<IDispatcherService>()
            .BeginInvoke(this.DisableExistingExperiments);
      }
    }

    private void InitExperiments()
    {
      // Set from feature support alone, even while the microscope is disconnected.
      this.IsRunExperimentsEnabled = this.microscopeManager.FeatureSupport.PredefinedExperiments;

      if (this.microscopeManager.IsConnected
          && this.microscopeManager.FeatureSupport.PredefinedExperiments)
      {
        this.experimentsMenuItems = new List<MenuItemViewModel>();
        foreach (var expName in this.microscopeManager.GetPredefinedExperiments())
        {
          // Underscores in the header are doubled because WPF reads a single underscore as an
          // access-key marker, so "my_exp" displays as "my_exp" and not "myexp". The command
          // parameter keeps the raw name.
          this.experimentsMenuItems.Add(
            new MenuItemViewModel
            {
              Header = expName.Replace("_", "__"),
              MenuItems = new List<MenuItemViewModel>
              {
                  new MenuItemViewModel
                  {
                    Command = new RelayCommand(param =>
                    {
                      // The parameter is the CommandParameter set below, which is the unescaped
                      // experiment name.
                      this.ExecuteExperiment((string)param);
                    }),
                    CommandParameter = expName,
                    Header = "Run"
                  },
                  new MenuItemViewModel
                  {
                    Command = new RelayCommand(param =>
                    {
                      this.EditExperimentOnThread((string) param);
                    }),
                    CommandParameter = expName,
                    Header = "Edit"
                  }
              }
            });
        }

        // The new commands start enabled, so a rebuild while locked disables them at once.
        if (this.systemLockService.IsLocked)
        {
          this.DisableExistingExperiments();
        }

        this.OnPropertyChanged(nameof(this.ExperimentsMenuItems));
      }
      else
      {
        // With no connection or no support, the old entries stay in place with their commands
        // disabled, and no change notification is raised.
        this.DisableExistingExperiments();
      }
    }

    private void DisableExistingExperiments()
    {
      // Only commands that already exist are affected; a rebuild applies the lock to its new
      // commands itself.
      this.SetCommandCanExecute(false, this.experimentsMenuItems);
    }

    private void EnableExistingExperiments()
    {
      this.SetCommandCanExecute(true, this.experimentsMenuItems);
    }

    /// <summary>
    /// Walks the menu tree depth-first, setting each command and then recursing into its sub-items.
    /// Entries without a command, such as experiment headers, are only descended into.
    /// </summary>
    private void SetCommandCanExecute(bool enabled, IEnumerable<MenuItemViewModel> menuItems)
    {
      foreach (var item in menuItems)
      {
        if (item.Command != null)
        {
          item.Command.SetCanExecute(enabled);
        }

        if (item.MenuItems != null)
        {
          this.SetCommandCanExecute(enabled, item.MenuItems);
        }
      }
    }

    private void ExecuteExperiment(string param)
    {
      try
      {
        var jobDirector = this.serviceFactory.GetService<Maps.Common.PerseusBase.IJobDirector>();
        // The experiment name is the only setting given to the job.
        jobDirector.PreemptJob(new LaExperimentAcquisitionJob { ExperimentName = param });
      }
      catch (Exception e)
      {
        Log.WriteException(
           "Exception caught when executing predefined experiment.",
           "InternalError",
           "PredefinedExperimentViewModel",
           e);

        this.serviceFactory
            .GetService<IDialogService>()
            .ShowUnexpectedError(
                "Exception caught when executing predefined experiment.",
                e);
      }
    }

    private void EditExperimentOnThread(string param)
    {
      // The edit runs on a pool thread, so a long EditPredefinedExperiment call does not hold up
      // the command's caller. EditExperiment catches its errors because an exception escaping a
      // pool thread would be unhandled.
      ThreadPool.QueueUserWorkItem(o =>
      {
        this.EditExperiment(param);
      });
    }

    private void EditExperiment(string param)
    {
      try
      {
        this.microscopeManager.EditPredefinedExperiment(param);
      }
      catch (Exception e)
      {
        Log.WriteException(
          "Exception caught when editing predefined experiment.",
          "InternalError",
          "PredefinedExperimentViewModel",
          e);

        this.serviceFactory
            .GetService<IDialogService>()
            .ShowUnexpectedError(
                "Exception caught when editing predefined experiment.",
                e);
      }
    }

    public IList ExperimentsMenuItems
    {
      get
      {
        return this.experimentsMenuItems;
      }
    }

    public bool IsRunExperimentsEnabled
    {
      get
      {
        return this.isRunExperimentsEnabled;
      }
      set
      {
        if (this.isRunExperimentsEnabled != value)
        {
          this.isRunExperimentsEnabled = value;
          this.OnPropertyChanged(nameof(this.IsRunExperimentsEnabled));
        }
      }
    }

    /// <summary>
    /// Node of the menu tree: experiment entries use Header and MenuItems, and leaf entries use
    /// Header, Command and CommandParameter.
    /// </summary>
    private class MenuItemViewModel
    {
      public string Header { get; set; }
      public RelayCommand Command { get; set; }
      public string CommandParameter { get; set; }
      public List<MenuItemViewModel> MenuItems { get; set; }
    }
  }
}
