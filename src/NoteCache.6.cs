using RennoRio.Business;
using RennoRio.Business.Database;
using RennoRio.Business.Settings;
using System.Windows;
using RennoRio.Business.Resources;

namespace NoteCaddy.Business
{
    /// <summary>
    /// Caches player notes for quick access
    /// </summary>
    public partial class NoteCache
    {
    }
}
