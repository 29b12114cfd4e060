using System.Collections.Generic;
using System.ComponentModel;
using Rendario.Applications.Perseus.App;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Stitching.Types;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>The application root: the one service container, the plug-ins and the stitch manager.</summary>
    public interface IPerseusApplication
    {
        ServiceContainer ServiceContainer { get; }
        PluginContainer PluginContainer { get; }
        PerseusApplicationInfo PerseusApplicationInfo { get; }
        StitchManager StitchManager { get; }
    }

    public interface IConfigurationProvider
    {
        string CurrentVersionAppDataFullPath { get; }
    }

    public interface IConfigurationService
    {
        /// <summary>The settings object implementing T, or null when T is not a settings interface.</summary>
        T GetSettings<T>();
    }

    public interface IViewerSettings : INotifyPropertyChanged
    {
        string InputsProfile { get; set; }
    }

    public interface ILanguageSettings : INotifyPropertyChanged
    {
        string Language { get; set; }
        bool HotKeysEnabled { get; set; }
        bool EditTranslationsEnabled { get; set; }
    }

    public interface IStitchingSettings : INotifyPropertyChanged
    {
        StitchingProfile StitchingPreset { get; set; }
        List<StitchingProfile> StitchingProfiles { get; }
    }

    /// <summary>Per-version application state: the accepted EULA's file name and the last main-window position.</summary>
    public interface IApplicationSettings : INotifyPropertyChanged
    {
        string AcceptedEula { get; set; }
        double LastWindowLeft { get; set; }
        double LastWindowTop { get; set; }
    }
}
