/*
 * Writes installer-engine log lines through the bootstrapper's Engine, prefixing each message with
 * a level letter and a marker. It also hooks the bootstrapper's detect, plan, cache, elevate,
 * execute, launch, progress, shutdown and register events, so event arguments are dumped by
 * LogContent. LogContent reflects over an object's properties into one line and passes it to the
 * string Log overload at Verbose level. The nested ConsoleLogging class offers the same three
 * calls but writes to the console. When no bootstrapper is given, no handlers are attached and Log
 * writes nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Dormerio.Contracts;
using BootstrapperApplication = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.BootstrapperApplication;
using LogLevel = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel;

namespace Dormerio.Services
{
	public class LoggingService : ILoggingService
	{
		private readonly BootstrapperApplication bootstrapper;

		public LoggingService(BootstrapperApplication bootstrapper)
		{
			this.bootstrapper = bootstrapper;
			if (Bootstrapper != null)
			{
				// Handlers are attached only when a bootstrapper was passed, and nothing in this
				// class detaches them.
				Bootstrapper.DetectCompatiblePackage += DetectCompatiblePackage;
				Bootstrapper.DetectForwardCompatibleBundle += DetectForwardCompatibleBundle;
				Bootstrapper.DetectRelatedMsiPackage += DetectRelatedMsiPackage;
				Bootstrapper.DetectTargetMsiPackage += DetectTargetMsiPackage;
				Bootstrapper.DetectUpdate += DetectUpdate;
				Bootstrapper.DetectUpdateBegin += DetectUpdateBegin;
				Bootstrapper.DetectUpdateComplete += DetectUpdateComplete;
				Bootstrapper.PlanBegin += PlanBegin;
				Bootstrapper.PlanCompatiblePackage += PlanCompatiblePackage;
				Bootstrapper.PlanTargetMsiPackage += PlanTargetMsiPackage;
				Bootstrapper.CacheAcquireProgress += CacheAcquireProgress;
				Bootstrapper.CacheBegin += CacheBegin;
				Bootstrapper.CacheComplete += CacheComplete;
				Bootstrapper.CachePackageBegin += CachePackageBegin;
				Bootstrapper.CachePackageComplete += CachePackageComplete;
				Bootstrapper.CacheVerifyBegin += CacheVerifyBegin;
				Bootstrapper.CacheVerifyComplete += CacheVerifyComplete;
				Bootstrapper.Elevate += Elevate;
				Bootstrapper.ExecuteBegin += ExecuteBegin;
				Bootstrapper.ExecuteComplete += ExecuteComplete;
				Bootstrapper.ExecuteFilesInUse += ExecuteFilesInUse;
				Bootstrapper.ExecuteMsiMessage += ExecuteMsiMessage;
				Bootstrapper.ExecutePatchTarget += ExecutePatchTarget;
				Bootstrapper.LaunchApprovedExeBegin += LaunchApprovedExeBegin;
				Bootstrapper.LaunchApprovedExeComplete += LaunchApprovedExeComplete;
				Bootstrapper.Progress += Progress;
				Bootstrapper.SystemShutdown += SystemShutdown;
				Bootstrapper.RegisterBegin += RegisterBegin;
				Bootstrapper.RegisterComplete += RegisterComplete;
				Bootstrapper.UnregisterBegin += UnregisterBegin;
				Bootstrapper.UnregisterComplete += UnregisterComplete;
			}
		}

		/// <summary>
		/// Read-only view of the injected bootstrapper; null when none was given.
		/// </summary>
		private BootstrapperApplication Bootstrapper => bootstrapper;

		/// <summary>
		/// The level picks the letter: Standard gives S, Debug D, Error E, Verbose V, and any other
		/// level _. With the default marker, an Error message "boom" is logged as "E#S#boom".
		/// </summary>
		public void Log(LogLevel level, string message, string marker = "#S#", [CallerMemberName] string methodName = null)
		{
			string symbol = (level == LogLevel.Standard ? ("S" + marker) : (level == LogLevel.Debug ? ("D" + marker) :
				(level == LogLevel.Error ? ("E" + marker) : (level == LogLevel.Verbose ? ("V" + marker) : "_" + marker))));

			// Either null-conditional turns the call into a no-op when there is no bootstrapper or
			// engine.
			Bootstrapper?.Engine?.Log(level, symbol + message);
		}

		public void Log(LogLevel level, MethodBase caller, string message, string marker)
		{
			// A marker whose second character is '#' is used as is, so "V#C#" stays "V#C#";
			// otherwise the level letter is prepended, e.g. Debug with "#P#" gives "D#P#". The
			// marker must not be null, since its Length is read.
			var symbol = Tuple.Create(level, marker.Length > 1 && marker.Substring(1, 1) == "#") switch
			{
				(_, true) => marker,
				(LogLevel.Standard, _) => "S" + marker,
				(LogLevel.Debug, _) => "D" + marker,
				(LogLevel.Error, _) => "E" + marker,
				(LogLevel.Verbose, _) => "V" + marker,

				_ => "_" + marker,
			};

			// The line is the symbol, the caller's declaring type full name, a dot, the method
			// name, a colon and the message, e.g. "D#P#Ns.Type.Method: text"; a caller without a
			// declaring type shows "Unknown".
			Bootstrapper?.Engine?.Log(level, symbol + (caller.DeclaringType?.FullName ?? "Unknown") + "." + (caller?.Name ?? "Unknown()") + ": " + message);
		}

		public void LogContent(object obj, string name = "")
		{
			//proof of concept for log record about all members of given object
			var stringBuilder = new StringBuilder();
			var stackTrace = new System.Diagnostics.StackTrace();
			// Frame 0 is LogContent itself, so frame 1 is its caller; for the event handlers
			// below, that is the handler's name, such as CacheBegin.
			var frameMethod = stackTrace.GetFrame(1).GetMethod();

			stringBuilder.Append(frameMethod.Name + " ");

			// obj must not be null, because GetType is called on it before any check.
			stringBuilder.Append(obj.GetType().Name);
			// A non-empty name is added in parentheses, giving e.g. "CacheBegin
			// CacheBeginEventArgs(args):".
			stringBuilder.Append((string.IsNullOrEmpty(name) ? ":" : "(" + name + "):"));

			// A string is appended whole instead of being broken into its properties.
			if (obj is string text)
			{
				stringBuilder.Append(text);
			}
			else
			{
				// Each property becomes "[ro]Name=value;" or "[rw]Name=value;", and a null value
				// is shown as <NULL>.
				var props = TypeDescriptor.GetProperties(obj);
				foreach (PropertyDescriptor prop in props)
				{
					var ro = prop.IsReadOnly ? "[ro]" : "[rw]";
					var pname = prop.Name;
					string pvalue = null;
					object tvalue = prop.GetValue(obj);
					// A list of strings is joined with ';' inside brackets, so a list holding "a"
					// and "b" gives "[a;b]"; any other value uses ToString.
					if (tvalue == null)
						pvalue = "<NULL>";
					else
						pvalue = tvalue is IList<string> list ? "[" + string.Join(";", list) + "]" : tvalue.ToString();
					stringBuilder.Append(ro + pname + "=" + pvalue + ";");
				}
			}

			// This overload adds the level letter, which gives "V#C#".
			Log(LogLevel.Verbose, stringBuilder.ToString(), "#C#");
		}

		#region Logging Events

		private void CacheAcquireProgress(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.CacheAcquireProgressEventArgs e)
		{
		}

		/// <summary>
		/// Each handler here passes its event arguments to LogContent, so every such log line
		/// starts with the handler's own name taken from the stack frame.
		/// </summary>
		private void CacheBegin(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.CacheBeginEventArgs e)
		{
			LogContent(e);
		}

		private void CacheComplete(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.CacheCompleteEventArgs e)
		{
			LogContent(e);
		}

		private void CachePackageBegin(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.CachePackageBeginEventArgs e)
		{
			LogContent(e);
		}

		private void CachePackageComplete(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.CachePackageCompleteEventArgs e)
		{
			LogContent(e);
		}

		private void CacheVerifyBegin(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.CacheVerifyBeginEventArgs e)
		{
			LogContent(e);
		}

		private void CacheVerifyComplete(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.CacheVerifyCompleteEventArgs e)
		{
			LogContent(e);
		}

		private void DetectCompatiblePackage(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.DetectCompatiblePackageEventArgs e)
		{
			LogContent(e);
		}

		private void DetectForwardCompatibleBundle(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.DetectForwardCompatibleBundleEventArgs e)
		{
			LogContent(e);
		}

		private void DetectRelatedMsiPackage(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.DetectRelatedMsiPackageEventArgs e)
		{
			LogContent(e);
		}

		private void DetectTargetMsiPackage(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.DetectTargetMsiPackageEventArgs e)
		{
			LogContent(e);
		}

		private void DetectUpdate(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.DetectUpdateEventArgs e)
		{
			LogContent(e);
		}

		private void DetectUpdateBegin(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.DetectUpdateBeginEventArgs e)
		{
			LogContent(e);
		}

		private void DetectUpdateComplete(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.DetectUpdateCompleteEventArgs e)
		{
			LogContent(e);
		}

		private void Elevate(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ElevateEventArgs e)
		{
			LogContent(e);
		}

		private void ExecuteBegin(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ExecuteBeginEventArgs e)
		{
			LogContent(e);
		}

		private void ExecuteComplete(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ExecuteCompleteEventArgs e)
		{
			LogContent(e);
		}

		private void ExecuteFilesInUse(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ExecuteFilesInUseEventArgs e)
		{
			LogContent(e);
		}

		private void ExecuteMsiMessage(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ExecuteMsiMessageEventArgs e)
		{
		}

		private void ExecutePatchTarget(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ExecutePatchTargetEventArgs e)
		{
			LogContent(e);
		}

		private void ExecuteProgress(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ExecuteProgressEventArgs e)
		{
			LogContent(e);
		}

		private void LaunchApprovedExeBegin(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchApprovedExeBeginArgs e)
		{
			LogContent(e);
		}

		private void LaunchApprovedExeComplete(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchApprovedExeCompleteArgs e)
		{
			LogContent(e);
		}

		private void PlanBegin(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PlanBeginEventArgs e)
		{
			LogContent(e);
		}

		private void PlanCompatiblePackage(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PlanCompatiblePackageEventArgs e)
		{
			LogContent(e);
		}

		private void PlanTargetMsiPackage(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PlanTargetMsiPackageEventArgs e)
		{
			LogContent(e);
		}

		private void Progress(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ProgressEventArgs e)
		{
			LogContent(e);
		}

		private void RegisterBegin(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RegisterBeginEventArgs e)
		{
			LogContent(e);
		}

		private void RegisterComplete(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RegisterCompleteEventArgs e)
		{
			LogContent(e);
		}

		private void SystemShutdown(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.SystemShutdownEventArgs e)
		{
			LogContent(e);
		}

		private void UnregisterBegin(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.UnregisterBeginEventArgs e)
		{
			LogContent(e);
		}

		private void UnregisterComplete(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.UnregisterCompleteEventArgs e)
		{
			LogContent(e);
		}

		#endregion Logging Events

		/// <summary>
		/// Console counterpart that needs no bootstrapper; it writes the marker, the level's enum
		/// name and the text, with no letter-prefix logic.
		/// </summary>
		public class ConsoleLogging : ILoggingService
		{
			public void Log(LogLevel level, string message, string marker = "#L#", [CallerMemberName] string methodName = null)
			{
				// Empty messages are skipped, and the message must not be null since its Length is
				// read; Error with "boom" prints "#L#Errorboom".
				if (message.Length > 0)
				{
					Console.WriteLine(marker + level + message);
				}
			}

			public void Log(LogLevel level, MethodBase caller, string message, string marker = "#L#")
			{
				// caller must not be null; the output is marker, level name, the method's Name, a
				// colon and the message, with no separator between the first three parts.
				Console.WriteLine(marker + level + caller.Name + ":" + message);
			}

			public void LogContent(object obj, string name = "")
			{
				//proof of concept for log record about all members of given object
				var stringBuilder = new StringBuilder();
				var stackTrace = new System.Diagnostics.StackTrace();
				// As in LoggingService.LogContent, frame 1 names the method that called
				// LogContent.
				var frameMethod = stackTrace.GetFrame(1).GetMethod();

				stringBuilder.Append(frameMethod.Name + " ");

				stringBuilder.Append(obj.GetType().Name);
				stringBuilder.Append((string.IsNullOrEmpty(name) ? ":" : "(" + name + "):"));

				if (obj is string text)
				{
					stringBuilder.Append(text);
				}
				else
				{
					var props = TypeDescriptor.GetProperties(obj);
					foreach (PropertyDescriptor prop in props)
					{
						var ro = prop.IsReadOnly ? "[ro]" : "[rw]";
						var pname = prop.Name;
						string pvalue = null;
						object tvalue = prop.GetValue(obj);
						if (tvalue == null)
							pvalue = "<NULL>";
						else
							pvalue = tvalue is IList<string> list ? "[" + string.Join(";", list) + "]" : tvalue.ToString();
						stringBuilder.Append(ro + pname + "=" + pvalue + ";");
					}
				}

				// The marker is printed as given, so each line starts with "V#C#Verbose" followed
				// directly by the caller's name.
				Log(LogLevel.Verbose, stringBuilder.ToString(), "V#C#");
			}
		}
	}
}
