using Rhino;
using Rhino.Commands;
using System;

namespace AutoSection
{
    public class AutoSectionHiddenCommand : Command
    {
        public AutoSectionHiddenCommand()
        {
            Instance = this;
        }

        public static AutoSectionHiddenCommand Instance { get; private set; }

        public override string EnglishName => "AutoSectionHidden";

        /// <summary>
        /// Pending SectionLogic to execute when the command runs.
        /// Cleared after execution.
        /// </summary>
        public static SectionLogic PendingLogic { get; set; }

        /// <summary>Optional progress callback passed to the section generation.</summary>
        public static Action<int, int> ProgressCallback { get; set; }

        /// <summary>
        /// Called after RunCommand completes (success or failure).
        /// </summary>
        public static Action OnComplete { get; set; }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (PendingLogic != null)
            {
                // BeginUndoRecord can return 0; only a nonzero record is ended below, so
                // everything GenerateSection adds is undone in one step.
                uint undoRecord = doc.BeginUndoRecord("AutoSection");
                try
                {
                    PendingLogic.GenerateSection(doc, ProgressCallback);
                }
                finally
                {
                    if (undoRecord != 0) doc.EndUndoRecord(undoRecord);
                    // Clearing before OnComplete runs lets the callback queue a new job without it
                    // being wiped, and a failed job never reruns.
                    PendingLogic     = null;
                    ProgressCallback = null;
                    // OnComplete is invoked before it is cleared, so it fires once per run, even
                    // when generation throws.
                    OnComplete?.Invoke();
                    OnComplete       = null;
                }
            }
            // Success is returned even with no pending job.
            return Result.Success;
        }
    }
}
