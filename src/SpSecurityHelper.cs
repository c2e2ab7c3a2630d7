/*
 * Opens a site collection under its system account's user token. GetSystemToken reads the token
 * directly and, when the current user may not read it, retries inside RunWithElevatedPrivileges.
 * GetElevatedSite reopens the same site by ID with that token.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace CKEditorForSharePoint
{
    public static class SpSecurityHelper
    {
        /// <summary>
        /// 获取特权site
        /// </summary>
        /// <param name="theSite"></param>
        /// <returns></returns>
        public static SPSite GetElevatedSite(SPSite theSite)
        {
            SPUserToken sysToken = GetSystemToken(theSite);
            // The caller owns the returned site and must dispose it.
            SPSite sysSite = new SPSite(theSite.ID, sysToken);
            return sysSite;
        }
        /// <summary>
        /// 获取当前site的管理员的SPUserToken
        /// </summary>
        /// <param name="site"></param>
        /// <returns></returns>
        public static SPUserToken GetSystemToken(SPSite site)
        {
            bool catchAccessDeniedException = site.CatchAccessDeniedException;
            // Turned off so a denied read throws UnauthorizedAccessException here and is caught
            // below; the finally block restores the caller's setting on every path.
            site.CatchAccessDeniedException = false;
            try
            {
                return site.SystemAccount.UserToken;
            }
            catch (System.UnauthorizedAccessException)
            {
                SPUserToken sysToken = null;
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite sysSite = new SPSite(site.ID))
                    {
                        sysToken = sysSite.SystemAccount.UserToken;
                    }
                });

                return sysToken;
            }
            finally
            {
                site.CatchAccessDeniedException = catchAccessDeniedException;
            }
        }
    }
}
