namespace Obrotro.LTSRAssistant.Utilities.CtxEH
{
    /// <summary>
    /// These delegates have the same signatures as the methods of CCtxExceptionHandlerInterface, so
    /// those methods can be bound to them.
    /// </summary>
    public delegate bool EnableExceptionHandlerDelegate(bool enableFirstChanceException);
    public delegate bool CreateDumpDelegate(bool createInProcess);
    public delegate void DisableExceptionHandlerDelegate();

    /// <summary>
    /// EnableExceptionHandler must succeed before CreateDump is called. DisableExceptionHandler
    /// ends monitoring.
    /// </summary>
    interface CCtxExceptionHandlerInterface
    {
        /// <summary>
        /// Enables exception handling and starts monitoring so dumps can be created.
        ///
        /// </summary>
        /// <param name="enableFirstChanceException"></param>
        bool EnableExceptionHandler(bool enableFirstChanceException);


        /// <summary>
        /// Creates a dump file containing current process information and current stack information.
        /// Note: Enabling eh must be called prior to calling this method.
        /// </summary>
        /// <param name="createInProcess"></param>
        bool CreateDump(bool createInProcess);


        /// <summary>
        /// Disables exception handling and monitoring.
        /// </summary>
        void DisableExceptionHandler();
    }
}
