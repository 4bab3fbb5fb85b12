/*
 * Arguments of the live change notifications: each carries the id of what changed, and the
 * server message also its text.
 */
using System;

namespace PsrApi.Data
{
    public class PsrRealtimeEventArgs : EventArgs
    {
        public Guid Id { get; set; }
    }

    public class PsrRealtimeEventServerMessageArgs : PsrRealtimeEventArgs
    {
        public string Message { get; set; }
    }

    public class PsrRealtimeEventContainerChangedArgs : PsrRealtimeEventArgs
    {
    }

    public class PsrRealtimeEventRoleChangedArgs : PsrRealtimeEventArgs
    {
    }

    public class PsrRealtimeEventUserChangedArgs : PsrRealtimeEventArgs
    {
    }

    public class PsrRealtimeEventGroupChangedArgs : PsrRealtimeEventArgs
    {
    }

    public class PsrRealtimeEventDataBindingChangedArgs : PsrRealtimeEventArgs
    {
    }
}
