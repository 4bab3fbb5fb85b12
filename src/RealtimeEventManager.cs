/*
 * Republishes the live change notifications of the realtime connection as events of this manager.
 * This manager becomes the sender, and the event arguments are passed on as received.
 */
using System;
using PsrApi.Data;

namespace PsrApi.Managers
{
    public class RealtimeEventManager : BaseManager
    {
        internal RealtimeEventManager(PsrApi psrApi) : base(psrApi)
        {
            // Subscriptions are made once, in the constructor, and never removed. Only
            // notifications raised after a handler attaches here reach it, and when nobody is
            // subscribed the null-conditional call drops the notification.
            psrApi.RealtimeConnection.ServerMessageReceived += (sender, args) => ServerMessageReceived?.Invoke(this, args);
            psrApi.RealtimeConnection.ContainerChanged += (sender, args) => ContainerChanged?.Invoke(this, args);
            psrApi.RealtimeConnection.RoleChanged += (sender, args) => RoleChanged?.Invoke(this, args);
            psrApi.RealtimeConnection.UserChanged += (sender, args) => UserChanged?.Invoke(this, args);
            psrApi.RealtimeConnection.GroupChanged += (sender, args) => GroupChanged?.Invoke(this, args);
            psrApi.RealtimeConnection.DataBindingChanged += (sender, args) => DataBindingChanged?.Invoke(this, args);
        }

        public event EventHandler<PsrRealtimeEventServerMessageArgs> ServerMessageReceived;
        public event EventHandler<PsrRealtimeEventContainerChangedArgs> ContainerChanged;
        public event EventHandler<PsrRealtimeEventRoleChangedArgs> RoleChanged;
        public event EventHandler<PsrRealtimeEventUserChangedArgs> UserChanged;
        public event EventHandler<PsrRealtimeEventGroupChangedArgs> GroupChanged;
        public event EventHandler<PsrRealtimeEventDataBindingChangedArgs> DataBindingChanged;
    }
}
