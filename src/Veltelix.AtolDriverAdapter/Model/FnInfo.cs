/*
 * Carries the five fiscal storage flags that AtolDriver.GetFnInfo fills from one status query;
 * each flag is true when the register reports that condition.
 */
namespace Veltelix.AtolDriverAdapter.Model
{
    /// <summary>
    /// Fiscal storage warnings and faults.
    /// </summary>
    public class FnInfo
    {
        public bool FnNeedReplacement { get; set; }

        public bool FnExhausted { get; set; }

        public bool FnMemoryOverflow { get; set; }

        public bool FnCriticalError { get; set; }

        public bool FnOfdTimeout { get; set; }
    }
}
