/*
 * Wraps a BreadCrumbModel for data binding. It passes the model's label and navigation index
 * through and holds two UI flags, IsCurrent and IsLastItem, each raising a change notification
 * only when its value actually changes. Its command's execute and can-execute steps forward the
 * wrapped model to callbacks supplied at creation. Instances are made through Import, and Export
 * returns the same model instance.
 */
using System;
using Microsoft.Tools.WindowsInstallerXml.UX;

namespace Dormerio.Models
{
	public class BreadCrumbEntry : PropertyNotifyBase
	{
		// Model
		private readonly BreadCrumbModel model;

		// Notification methods. 
		private readonly Action<BreadCrumbModel> handleNavigateToStep;
		private readonly Func<BreadCrumbModel, bool> canNavigateToStep;

		// UI state
		private bool isCurrent;
		private RelayCommand navigateToStepCommand;
		private bool isLastItem;

		/// <summary>
		/// Private, so every entry is created through Import.
		/// </summary>
		private BreadCrumbEntry(BreadCrumbModel model, bool isLastItem, Action<BreadCrumbModel> handleNavigateToStep, Func<BreadCrumbModel, bool> canNavigateToStep)
		{
			this.model = model;
			IsLastItem = isLastItem;
			this.handleNavigateToStep = handleNavigateToStep;
			this.canNavigateToStep = canNavigateToStep;

			// Created once per entry. Both delegates ignore the command argument and act on the
			// wrapped model.
			NavigateToStepCommand = new RelayCommand(HandleNavigateToStep, CanNavigateToStep);
		}

		public RelayCommand NavigateToStepCommand
		{
			get
			{
				return navigateToStepCommand;
			}
			set
			{
				if (navigateToStepCommand == value)
				{
					return;
				}

				navigateToStepCommand = value;
				OnPropertyChanged("NavigateToStepCommand");
			}
		}

		/// <summary>
		/// Null when no model was given.
		/// </summary>
		public string Label => model?.Label;

		public bool IsCurrent
		{
			get => isCurrent;
			set
			{
				if (isCurrent == value) return;
				isCurrent = value;
				OnPropertyChanged("IsCurrent");
			}
		}

		public bool IsLastItem
		{
			get => isLastItem;
			set
			{
				if (isLastItem == value) return;
				isLastItem = value;
				OnPropertyChanged("IsLastItem");
			}
		}

		public int? NavigationIndex => model?.NavigationIndex;

		public static BreadCrumbEntry Import(BreadCrumbModel model, bool isLastItem, Action<BreadCrumbModel> handleNavigateToStep, Func<BreadCrumbModel, bool> canNavigateToStep)
		{
			return new BreadCrumbEntry(model, isLastItem, handleNavigateToStep, canNavigateToStep);
		}

		public BreadCrumbModel Export()
		{
			return model;
		}

		// "Command"s

		private bool CanNavigateToStep(object args)
		{
			// With no predicate supplied this returns false, so the command stays disabled.
			return canNavigateToStep != null && canNavigateToStep(model);
		}

		private void HandleNavigateToStep(object args)
		{
			// Does nothing when no navigation callback was supplied.
			handleNavigateToStep?.Invoke(model);
		}
	}
}
