using System;
using System.IO;

namespace PrivaVo.Core
{
    /// Elimina un archivo o un árbol completo (reemplaza `rm -rf`). La eliminación estructural recorre
    /// el árbol y retira atributos de solo lectura antes de borrar cada entrada.
    public static class Eraser
    {
        /// Elimina `path` de forma destructiva: archivos y árboles uno a uno vía la eliminación
        /// estructural, con retiro del atributo solo-lectura.
        public static void Erase(string path, bool isDir, Action<string>? onEntry = null,
                                 System.Threading.CancellationToken cancel = default)
        {
            if (!isDir)
            {
                // Resetting to Normal clears read-only, so Delete is not refused for that flag.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
                onEntry?.Invoke(path);
                return;
            }
            EraseTree(new DirectoryInfo(path), onEntry, cancel);
        }

        // Incluye entradas ocultas y de sistema: no omite ningún atributo.
        private static readonly EnumerationOptions All =
            new() { AttributesToSkip = FileAttributes.None };

        /// (N): número de entradas (archivos y carpetas) de un árbol, para dimensionar una barra
        /// determinada al borrado destructivo. Entrada única si `path` es un archivo.
        public static int Count(string path, bool isDir, System.Threading.CancellationToken cancel = default)
        {
            if (!isDir) return 1;
            var d = new DirectoryInfo(path);
            int n = 1;                                               // el propio directorio
            if (!d.Attributes.HasFlag(FileAttributes.ReparsePoint))  // no atraviesa enlaces
                foreach (var e in d.EnumerateFileSystemInfos("*", All))
                {
                    cancel.ThrowIfCancellationRequested();
                    // The total equals the number of onEntry calls EraseTree makes. For example, a
                    // root with 2 files and one subfolder holding 1 file gives 1 + 2 + (1 + 1) =
                    // 5.
                    n += e is DirectoryInfo sub ? Count(sub.FullName, true, cancel) : 1;
                }
            return n;
        }

        // Borra el árbol: retira el atributo de solo lectura, elimina archivos y subcarpetas
        // y por último el propio directorio.
        private static void EraseTree(DirectoryInfo dir, Action<string>? onEntry,
                                      System.Threading.CancellationToken cancel)
        {
            if (dir.Attributes.HasFlag(FileAttributes.ReadOnly))
                dir.Attributes &= ~FileAttributes.ReadOnly;
            // Links are not enumerated, so their contents are neither deleted nor reported. This
            // matches Count, which also counts a link as one entry.
            if (!dir.Attributes.HasFlag(FileAttributes.ReparsePoint))   // no atraviesa enlaces
            {
                foreach (var entry in dir.EnumerateFileSystemInfos("*", All))
                {
                    // Cancellation is checked per entry, so a cancelled run leaves the tree partly
                    // erased. Entries already deleted are not restored.
                    cancel.ThrowIfCancellationRequested();
                    if (entry is DirectoryInfo sub) EraseTree(sub, onEntry, cancel);
                    else
                    {
                        if (entry.Attributes.HasFlag(FileAttributes.ReadOnly))
                            entry.Attributes &= ~FileAttributes.ReadOnly;
                        entry.Delete();
                        // Reported only after a successful delete. A throwing delete reports
                        // nothing.
                        onEntry?.Invoke(entry.FullName);
                    }
                }
            }
            // Non-recursive delete succeeds only because every child was removed above. For a
            // reparse point it removes the link itself and leaves the target untouched.
            dir.Delete(false);
            onEntry?.Invoke(dir.FullName);
        }
    }
}
