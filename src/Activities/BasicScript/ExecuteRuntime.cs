/*
 * Runs a script taken from the binder, or read as UTF-8 from a file whose name is expanded first.
 * One pass sorts the lines. The Main sub and any private subs or functions form the body that is
 * executed. '#REFERENCE and '#USES directives register references and modules. Every other line is
 * registered as a script method before the body runs.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Web;
using AutoMate.Plugins;
using AutoMate.Plugins.Advanced.Actions;
using AutoMate.Plugins.Advanced.Activities.BasicScript;
using AutoMate.Plugins.Advanced.Binders.BasicScript;
using AutoMate.Plugins.Advanced.Data;
using AutoMate.Plugins.Runtime;
using AutoMate.Plugins.Utilities.VBScript;
using AutoMate.Plugins.Utilities;
using Resources = AutoMate.Resources.Plugins.Advanced;

namespace AutoMate.Plugins.Advanced.Runtime.Activities.BasicScript
{
	[ActivityRuntime(Executes = typeof(ExecuteActivity))]
	public class ExecuteRuntime : ActivityRuntime
	{
		protected override void ExecuteStep(ExecuteArgs args)
		{
			var binder = (ExecuteBinder) args.Binder;
			var script = binder.Script;

			binder.Filename = ExpandAutoMateString(binder.Filename);

			if (!string.IsNullOrEmpty(binder.Filename))
			{
				try
				{
					script = File.ReadAllText(binder.Filename, Encoding.UTF8);
				}
				catch
				{
					// A missing or unreadable file is reported through Muffle, and the step
					// returns without running anything.
					Muffle(() => { throw new ActivityException(AutomateBasicActionErrors.ShowDialog, string.Format(AutoMate.Resources.Plugins.Advanced.R.BasicScriptFileDoesNotExist, binder.Filename)); });
					return;
				}
			}
			string prevPath = string.Empty;

			if (!string.IsNullOrEmpty(binder.Filename))
			{
               	      // The working directory moves to the script's folder so relative paths
               	      // inside the script resolve there; it is restored when the step ends, also
               	      // when the script fails.
               	      prevPath = Directory.GetCurrentDirectory();
				string path = Path.GetDirectoryName(Path.GetFullPath(binder.Filename));
				Directory.SetCurrentDirectory(path);
			}

			try
			{
				if (binder.ScriptType == ScriptType.VBScript)
				{
					script = script.Trim();
				}

				// Only CRLF breaks lines, so text with bare LF endings is treated as a single
				// line.
				string[] lines = script.Split(new string[] { "\r\n" }, StringSplitOptions.None);

				bool isInMainSub = false;
				bool isInPrivateMethod = false;
				bool hasMainSub = false;

				StringBuilder mainSubScript = new StringBuilder();

				StringBuilder registeredMethods = new StringBuilder();

				for (int i = 0; i < lines.Length; i++)
				{
					// Matching uses an upper-cased, trimmed copy so that keywords match in any
					// case or indentation, while the original line is what gets appended.
					string line = lines[i].ToUpper().Trim();

					if (!isInMainSub)
					{
						// A line starting with SUB MAIN or PUBLIC SUB MAIN opens the Main block;
						// for example, "  sub main()" matches after upper-casing and trimming.
						if (line.IndexOf("SUB MAIN") == 0 || line.IndexOf("PUBLIC SUB MAIN") == 0)
						{
							mainSubScript.AppendLine(lines[i]);

							isInMainSub = true;
							hasMainSub = true;
							continue;
						}
						// Private subs and functions stay with the executed body rather than with
						// the registered methods.
						if (line.IndexOf("PRIVATE SUB") == 0 || line.IndexOf("PRIVATE FUNC") == 0)
						{
							isInPrivateMethod = true;
							mainSubScript.AppendLine(lines[i]);

							continue;
						}
						// END SUB or END FUNC closes a private block only while one is open;
						// otherwise the line falls through to the registration branch.
						if ((line.IndexOf("END SUB") == 0 || line.IndexOf("END FUNC") == 0) && isInPrivateMethod)
						{
							isInPrivateMethod = false;
							mainSubScript.AppendLine(lines[i]);
							continue;
						}
						if (!isInPrivateMethod)
						{
							if (line.IndexOf("'#REFERENCE") == 0)
							{
								RegisterVBAReference(lines[i]);
							}
							else if (line.IndexOf("'#USES") == 0 && line.Length > 7)
							{
								string usesLine = lines[i].Trim();
								// Seven characters cover the '#USES prefix plus one separator, so
								// "'#USES Foo" registers "Foo". The length check keeps Substring
								// in range.
								RegisterCLSModule(usesLine.Substring(7, usesLine.Length - 7));
							}
							else
							{
								registeredMethods.AppendLine(lines[i]);
							}
						}
						else { mainSubScript.AppendLine(lines[i]); }
					}
					else
					{
						mainSubScript.AppendLine(lines[i]);

						// Inside Main, the first line starting with END SUB closes the block and
						// is kept as its last line.
						if (line.IndexOf("END SUB") == 0)
						{
							isInMainSub = false;

						}
					}
				}
				// All lines outside Main and private blocks are registered together in one call
				// before the body runs.
				if (registeredMethods.Length > 0)
					RegisterScriptMethod(registeredMethods.ToString());

				// The body runs only when a Main sub or a private block was found; a script with
				// neither only registers methods.
				if (mainSubScript.Length > 0 || hasMainSub)
				{
					ExecuteScript(mainSubScript.ToString());
				}
			}
			finally
			{
				// This test matches the one that changed the directory, so the directory is
				// restored only when a file was used.
				if (!string.IsNullOrEmpty(binder.Filename))
				{
					Directory.SetCurrentDirectory(prevPath);
				}
			}
		}
	}
}
