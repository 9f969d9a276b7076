// Stand-in for Mono.Android, which runs only on a device: the Java and Android types that the plug-in
// calls, with one broadcast registry and one set of running services for the whole process.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.OS;

namespace Java.Lang
{
    /// <summary>
    /// Base of the Java-backed types.
    /// </summary>
    public class Object
    {
    }
}

namespace Android.OS
{
    public interface IBinder
    {
    }

    /// <summary>
    /// What a service hands to the clients that bind it.
    /// </summary>
    public class Binder : Java.Lang.Object, IBinder
    {
    }

    /// <summary>
    /// The message loop of a thread; a thread has one at most.
    /// </summary>
    public static class Looper
    {
        [ThreadStatic]
        private static bool prepared;

        public static void Prepare()
        {
            if (prepared)
            {
                throw new InvalidOperationException("Only one Looper may be created per thread");
            }
            prepared = true;
        }
    }
}

namespace Android.App
{
    public static class Application
    {
        public static Android.Content.Context Context { get; set; } = new Android.Content.Context();
    }

    public abstract class Service : Android.Content.Context
    {
        public abstract IBinder OnBind(Android.Content.Intent intent);
    }
}

namespace Android.Content
{
    public enum Bind
    {
        AutoCreate = 1
    }

    public class ComponentName : Java.Lang.Object
    {
    }

    public interface IServiceConnection
    {
        void OnServiceConnected(ComponentName name, IBinder service);

        void OnServiceDisconnected(ComponentName name);
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class IntentFilter : Java.Lang.Object
    {
        internal readonly List<string> actions = new List<string>();

        public IntentFilter(string action)
        {
            AddAction(action);
        }

        public void AddAction(string action)
        {
            actions.Add(action);
        }
    }

    public class Intent : Java.Lang.Object
    {
        private readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        internal readonly Type component;

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(Context context, Type type)
        {
            component = type;
        }

        public string Action { get; }

        public void PutExtra(string name, string value)
        {
            extras[name] = value;
        }

        public void PutExtra(string name, byte[] value)
        {
            extras[name] = value;
        }

        public string GetStringExtra(string name)
        {
            return extras.GetValueOrDefault(name) as string;
        }

        public byte[] GetByteArrayExtra(string name)
        {
            return extras.GetValueOrDefault(name) as byte[];
        }
    }

    public class Context : Java.Lang.Object
    {
        private static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter)> receivers = new List<(BroadcastReceiver, IntentFilter)>();

        private static readonly Dictionary<Type, App.Service> services = new Dictionary<Type, App.Service>();

        public string PackageName { get; set; } = "com.melvedex.app";

        public void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (receivers)
            {
                receivers.Add((receiver, filter));
            }
        }

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (receivers)
            {
                if (receivers.RemoveAll(r => r.Receiver == receiver) == 0)
                {
                    throw new ArgumentException("Receiver not registered");
                }
            }
        }

        public void SendBroadcast(Intent intent)
        {
            BroadcastReceiver[] hearing;
            lock (receivers)
            {
                hearing = receivers.Where(r => r.Filter.actions.Contains(intent.Action)).Select(r => r.Receiver).ToArray();
            }
            // Here receivers run on the sender's thread before SendBroadcast returns. Android
            // delivers broadcasts later, on the main thread.
            foreach (BroadcastReceiver receiver in hearing)
            {
                receiver.OnReceive(this, intent);
            }
        }

        public bool BindService(Intent service, IServiceConnection connection, Bind flags)
        {
            // This ignores the flags, creates the service if needed and calls OnServiceConnected
            // before BindService returns. Android creates the service only with AutoCreate and
            // calls OnServiceConnected later, on the main thread.
            connection.OnServiceConnected(new ComponentName(), Running(service).OnBind(service));
            return true;
        }

        /// <summary>
        /// Android destroys a service that was never started once its last client unbinds. Here
        /// every service stays for the rest of the process.
        /// </summary>
        public void UnbindService(IServiceConnection connection)
        {
            // The service keeps running; the connection no longer hears from it.
        }

        public void StartService(Intent service)
        {
            Running(service);
        }

        public void StartForegroundService(Intent service)
        {
            Running(service);
        }

        private static App.Service Running(Intent service)
        {
            lock (services)
            {
                if (!services.TryGetValue(service.component, out App.Service running))
                {
                    running = (App.Service)Activator.CreateInstance(service.component);
                    services[service.component] = running;
                }
                return running;
            }
        }
    }
}
