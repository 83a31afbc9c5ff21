namespace pdrcmd
{
    /// <summary>
    /// Global properties helper.
    /// </summary>
    public class GlobalPropertiesHelper
    {
        /// <summary>
        /// If this task needs to be terminated immediately.
        /// </summary>
        private bool _bTerminateImmediately { get; set; }

        /// <summary>
        /// Used to indicate that there is a Ctrl+C triggered.
        /// </summary>
        private bool _bCancelTriggered { get; set; }

        /// <summary>
        /// Initialization.
        /// </summary>
        public GlobalPropertiesHelper()
        {
            // Default value is false.
            _bTerminateImmediately = false;

            // Default value is false.
            _bCancelTriggered = false;
        }

        /// <summary>
        /// Set the flag TerminateImmediately to true.
        /// </summary>
        public void SetTerminateImmediately()
        {
            // Nothing in this class clears the flag again, so once set it stays true for the
            // lifetime of the instance.
            _bTerminateImmediately = true;
        }

        /// <summary>
        /// True if sync process needs to be terminated immediately.
        /// </summary>
        /// <returns></returns>
        public bool NeedToTerminateImmediately()
        {
            return _bTerminateImmediately;
        }

        /// <summary>
        /// Mark  that there is a Ctrl+C triggered, set it to true.
        /// </summary>
        public void SetCancelTriggered()
        {
            // Independent of the terminate flag: setting one does not set the other, so callers
            // must check both where both matter.
            _bCancelTriggered = true;
        }

        /// <summary>
        /// True if a Ctrl+C was triggered.
        /// </summary>
        public bool DoesCancelTriggered()
        {
            return _bCancelTriggered;
        }
    }
}
