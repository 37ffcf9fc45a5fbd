/*
 * Exposes the app name, the app version and a combined code-base and server text as bindable
 * strings for an About page. The constructor fills them all once from Globals, and the title comes
 * from the localisation catalog.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using AppCore;
using AppCore.Interfaces;
using Caching;
using EventsApp.API;
using EventsApp.Core.Messages;
using EventsApp.Core.Modules;
using EventsApp.Core.Modules.AgendaModule;
using EventsApp.Core.Modules.CodeReaderModule;
using EventsApp.es;
using EventsApp.Services;
using ReactiveUI;
using Unosquare.Labs.EmbedIO;
using Xam.Messaging;

namespace EventsApp.Core.ViewModels
{
    public class InfoAppViewModel : BaseViewModel
    {
        #region Properties
        public string AppName
        {
            get; set;
        }

        public string AppVersion
        {
            get; set;
        }

        public string SACodeBaseVersion
        {
            get; set;
        }
        #endregion

        public InfoAppViewModel(IAppCoreContext context) : base(context)
        {
            Title = Catalog.GetValue("About");
            AppName = Globals.AppName;
            AppVersion = Globals.AppVersion;
            // Builds three lines joined with CRLF breaks: a fixed label, the core version, then
            // the server URL.
            SACodeBaseVersion = "CodeBase Version:\r\n" + Globals.SACoreVersion + "\r\n" + Globals.AppServerUrl;
        }
    }
}
