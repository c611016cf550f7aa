// Stand-in for the Revit API, written from this project's calls (see README); not Autodesk's code.
// The stand-in raises no failures: a transaction's preprocessor is kept and sees an empty list on commit.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public enum FailureProcessingResult { Continue = 0, ProceedWithCommit = 1, WaitForUserInput = 2, ProceedWithRollBack = 3 }

    public class FailureMessageAccessor
    {
        private FailureMessageAccessor() { }
    }

    public class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> _messages = new List<FailureMessageAccessor>();
        internal FailuresAccessor() { }
        public IList<FailureMessageAccessor> GetFailureMessages() => _messages.ToArray();
        public void DeleteWarning(FailureMessageAccessor failure) => _messages.Remove(failure);
    }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor { get; private set; }

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor)
        {
            Preprocessor = preprocessor;
            return this;
        }
    }

    public partial class Transaction
    {
        private FailureHandlingOptions _failureOptions = new FailureHandlingOptions();

        public FailureHandlingOptions GetFailureHandlingOptions() => _failureOptions;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _failureOptions = options;
    }
}
