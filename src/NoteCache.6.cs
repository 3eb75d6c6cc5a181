using RennoRio.Business;
using RennoRio.Business.Database;
using System.Windows;

namespace NoteCaddy.Business
{
    /// <summary>
    /// Caches player notes for quick access
    /// </summary>
    public partial class NoteCache
    {
    }
}
