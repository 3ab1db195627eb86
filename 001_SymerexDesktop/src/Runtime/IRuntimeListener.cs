/*
 * Components started with the runtime; startup reports failure through its exception.
 */
namespace Symerex.Desktop.Runtime {

    using System;

    public interface IRuntimeListener {
        Boolean TryStartup(out Exception ex);
        void Shutdown();
    }

}
