/*
 * Static hub shared across the launcher. It holds window references, the worlds loaded from
 * configuration, settings, manifest, services, one shared HttpClient and the client pipeline, plus
 * two global flags.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Windows;

namespace Launcher.assets
{
    static class Core
    {
        public static MainWindow MainWindow;
        public static LoadingWindow loadingWindow;
        public static Launcher.pages.UIHome HomeWindow;

        // First enabled world in config; falls back to the first entry.
        public static classes.World PrimaryWorld
        {
            // A null Disabled counts as enabled. An empty list yields null, so callers must handle
            // a missing world.
            get
            {
                foreach (classes.World w in WorldsStored)
                    if (!w.Disabled.GetValueOrDefault())
                        return w;
                return WorldsStored.Count > 0 ? WorldsStored[0] : null;
            }
        }

        public static List<classes.World> WorldsStored = new List<classes.World>();
        public static classes.Settings AppSettings = new classes.Settings();
        public static classes.Manifest AppManifest = new classes.Manifest();
        public static classes.Services AppServices = new classes.Services();

        // World downloads legitimately exceed HttpClient's 100-second default, so no
        // timeout is applied.
        public static readonly HttpClient Http = new HttpClient
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };

        /// <summary>
        /// Single shared pipeline; WorldOperationInProgress reads its state.
        /// </summary>
        public static readonly classes.ClientPipeline Pipeline = new classes.ClientPipeline();

        public static bool SaveClientInfo = false;

        public static bool OfflineMode = false;

        public static bool WorldOperationInProgress()
        {
            // Any exception while reading the pipeline state is reported as no operation running,
            // which lets CloseGuard close without asking.
            try
            {
                return Pipeline.OperationInProgress;
            }
            catch
            {
                return false;
            }
        }
    }
}
