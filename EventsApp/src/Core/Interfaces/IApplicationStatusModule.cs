/*
 * App module exposing whether the app is in the foreground as an observable bool stream.
 */
using System;
using AppCore.Interfaces;

namespace EventsApp.Core.Interfaces
{
    public interface IApplicationStatusModule : IAppModule
    {
        IObservable<bool> Foreground { get; }
    }
}
