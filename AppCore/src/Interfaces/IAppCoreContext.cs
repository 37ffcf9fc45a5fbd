using System;
using System.ComponentModel;

namespace AppCore.Interfaces
{
    /// <summary>
    /// Item bag and module resolver shared by the modules of one context (see DefaultAppCoreContext).
    /// </summary>
    public interface IAppCoreContext : INotifyPropertyChanged, IDisposable
    {
        IUserIdentity UserIdentity { get; set; }

        string EntryPoint { get; }

        IAppCoreContext SetItem(string key, object val);

        object GetItem(string key);

        bool CanResolve(Type moduleType);

        IAppModule ResolveModule(Type module);

        T ResolveModule<T>() => (T)(object)ResolveModule(typeof(T));

        IAppCoreContext New(bool copyItems);

        IAppCoreContext Override(Type moduleType, Func<IAppCoreContext, IAppModule> resolver);

        object Build(Type objectType);
    }
}
