using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using NLog;

namespace Symerex.Desktop.Plugin
{
    /// <summary>
    /// Base for classes whose MEF imports are filled by <see cref="Compose"/> from the program's
    /// own assembly and from the plug-in assemblies in the <c>plugins</c> folder beside the
    /// executable. Disposing it disposes the composition container and the parts it created.
    /// </summary>
    public abstract class PluginManager : IDisposable
    {
        /// <summary>
        /// The folder of plug-in assemblies; it is read only if it exists.
        /// </summary>
        private static readonly string PluginsFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins");

        private CompositionContainer container;

        protected PluginManager()
        {
            this.Log = LogManager.GetLogger(this.GetType().FullName);
        }

        protected Logger Log { get; }

        /// <summary>
        /// Fills the imports of this instance. The exported parts are created by the container,
        /// which lives until this instance is disposed.
        /// </summary>
        public void Compose()
        {
            var catalog = new AggregateCatalog(new AssemblyCatalog(typeof(PluginManager).Assembly));
            if (Directory.Exists(PluginsFolder))
                catalog.Catalogs.Add(new DirectoryCatalog(PluginsFolder));

            this.container = new CompositionContainer(catalog);
            this.container.SatisfyImportsOnce(this);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                this.container?.Dispose();
        }
    }
}
