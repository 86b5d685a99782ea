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
                    // OnComplete is cleared before it is invoked, so it fires once per run, even
                    // when generation throws, and a handler it sets for a queued job is kept.
                    var onComplete   = OnComplete;
                    OnComplete       = null;
                    onComplete?.Invoke();
                }
            }
            // Success is returned even with no pending job.
            return Result.Success;
        }
    }
}
