/*
 * Two process-wide flags held as public static fields that any code can read or set.
 */
using System.Windows.Forms;
using RennoRio.Business;
using RennoRio.Business.Database;

namespace NoteCaddy.Business
{
    public static class GameCoordinator
    {
        public static bool IsAuthenticationComplete;
		public static bool IsSuperSlowMotion;
    }
}
