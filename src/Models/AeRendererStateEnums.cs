using System;

namespace BGRendererMax.Models
{
    /// <summary>
    /// Member values follow declaration order, so reordering members changes any numeric serialized
    /// form; PostRenderState keeps the same order.
    /// </summary>
    [Serializable]
    public enum PreRenderState
    {
        /** Awaiting to start */
        Scheduled,

        /** The start command has been issued */
        Started,

        /** The process has completed and returned a code */
        Finished,

        /** An error occured */
        Error
    }

    [Serializable]
    public enum PostRenderState
    {
        /** Awaiting to start */
        Scheduled,

        /** The start command has been issued */
        Started,

        /** The process has completed and returned a code */
        Finished,

        /** An error occured */
        Error
    }

    [Serializable]
    public enum PauseOperation
    {
        Pause,
        Continue
    }

    [Serializable]
    public enum PauseProcessControllable
    {
        Denied,
        Allowed
    }

    [Serializable]
    public enum PauseProcessState
    {
        NotApplied,
        Paused,
        Pausing,
        Continuing
    }
}
