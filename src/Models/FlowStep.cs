/*
 * Describes one step of a UI flow: the view type to show, the installation states it applies to,
 * and optional continue and cancel commands.
 */
using Dormerio.Enums;
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace Dormerio.Models
{
  public class FlowStep
  {
    public FlowStep(Type viewType, List<InstallationState> supportedStates, ICommand continueCommand = null, ICommand cancelCommand = null)
    {
      this.ViewType = viewType;
      // A null list becomes empty, so SupportedStates is never null.
      this.SupportedStates = supportedStates ?? new List<InstallationState>();
      this.ContinueCommand = continueCommand;
      this.CancelCommand = cancelCommand;
    }

    public Type ViewType { get; private set; }

    public List<InstallationState> SupportedStates { get; private set; }

    public ICommand ContinueCommand { get; private set; }

    public ICommand CancelCommand { get; private set; }
  }
}
