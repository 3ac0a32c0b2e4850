/*
 * Returns the current user's name inserted into a caller-supplied format. It prefers UserHelper's
 * name and falls back to the identity name, tracing a warning, when that lookup throws.
 */
using talnerex.SPS.Security;
using System;
using System.Web;
using Valnonex.BizLogic.Common.Utility;
namespace Valnonex.BizLogic.Common.UserProfile
{
    public class UserViewHelper
    {
        private readonly TraceContext _context;
        private readonly string _decorateFormat;

        public UserViewHelper(TraceContext context, string decorateFormat)
        {
            this._context = context;
            this._decorateFormat = decorateFormat;
        }

        public string GetCurrentUserName()
        {
            // The identity name is the fallback used when the lookup below throws.
            var currentUserName = SpsPrincipal.Current.Identity.Name;
            try
            {
                currentUserName = UserHelper.GetCurrentUserName();
            }
            catch (Exception ex)
            {
                _context.Warn(string.Format("Couldn't get DisplayExpression for SPSUserType: {0}", ex));
            }
            // The format is used with one argument, so "Welcome, {0}" with the name admin gives
            // "Welcome, admin", and a placeholder other than {0} makes string.Format throw.
            return string.Format(_decorateFormat, currentUserName);
        }
    }
}
