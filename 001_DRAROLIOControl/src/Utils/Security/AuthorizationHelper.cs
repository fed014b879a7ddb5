/*
 * Grants an action only when a stored permission row matches the action, the controller and the
 * area all at once.
 */
using DRAROLIO.Control.Models;
using System.Threading.Tasks;

namespace DRAROLIO.Control.Utils.Security
{
    public static class AuthorizationHelper
    {
        /// <summary>
        /// Looks in the permissions saved at login.
        /// </summary>
        public static async Task<bool> HasPermission(string action, string controller, string area)
        {
            var permiso = await App.db.Table<Permisos>().Where(p => p.fun_accion == action && p.fun_controlador == controller && p.fun_area == area).FirstOrDefaultAsync();
            // No matching row, including an empty table, means the permission is denied.
            return permiso != null;
        }
    }
}
