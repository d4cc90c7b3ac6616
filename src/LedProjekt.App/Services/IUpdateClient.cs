namespace LedProjekt.App.Services {
    
    /// <summary>
    /// Abstraction over <see cref="Velopack.UpdateManager"/> that the update service
    /// talks to.
    /// </summary>
    internal interface IUpdateClient {
        /// <summary>True when the app was installed via Velopack.</summary>
        bool IsInstalled { get; }

        /// <summary>Currently installed version as reported by Velopack.</summary>
        string? CurrentVersion { get; }

        /// <summary>Probes the source for a newer release.</summary>
        System.Threading.Tasks.Task<Velopack.UpdateInfo?> CheckForUpdatesAsync();

        /// <summary>Downloads the package for the given release.</summary>
        System.Threading.Tasks.Task DownloadUpdatesAsync(Velopack.UpdateInfo update, System.Action<int>? progress);

        /// <summary>Applies the given release once the process has exited.</summary>
        void WaitExitThenApplyUpdates(Velopack.UpdateInfo update);
    }
}
