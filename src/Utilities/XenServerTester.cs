/*
 * Opens a XenServer session over HTTPS to the given host and logs in with credentials taken from a
 * SecureString. The plain password copy is pinned so its memory can be zeroed and released in the
 * finally block. GetSession exposes the session, and DisconnectXenServer logs it out.
 */
#region Imports
using System;
using XenAPI;
using System.Security;
using System.Runtime.InteropServices;
using Obrotro.LTSRAssistant.Crypto;
using Obrotro.LTSRAssistant.Messages;
using System.Net;
#endregion

namespace Obrotro.LTSRAssistant.Utilities
{
    public class XenServerTester 
    {
        #region Private Fields
        private Session mSession = null;
        #endregion
        
        public Session GetSession()
        {
            return this.mSession;
        }

        public XenServerTester(string hostNameOrAddress, string userName, SecureString password)
        {
            this.mSession = new Session("https://" + hostNameOrAddress);
            GCHandle gcPinnedSecureStringArray = new GCHandle();

            string passwordString;
            try
            {
                passwordString = new string('\0', password.Length);
                password.Unpack(out passwordString);
                // Pinning keeps the string from moving in memory, so the zeroing in finally
                // targets the right bytes: password.Length times two bytes per char, e.g. 16 bytes
                // for 8 characters.
                gcPinnedSecureStringArray = GCHandle.Alloc(passwordString, GCHandleType.Pinned);
                this.mSession.login_with_password(userName, passwordString);
            }
            catch(WebException e)
            {
   
                 // An unreachable host becomes the tool's own exception with the
                 // machine-unreachable message; other login failures propagate unchanged.
                 throw new GenericLTSRAssistantException(Message.PingErrorMachineUnreachable,e);
            }
            finally
            {
                // Do not call free gc pinned handle, call this method to ensure memory gets zeroed before releasing.
                CryptoUtils.FreeGCHandleAndZeroMemory(gcPinnedSecureStringArray, password.Length * sizeof(Char));
                passwordString = string.Empty;
            }
        }    
        
        /// <summary>
        /// Ends the session that the constructor logged in.
        /// </summary>
        public void DisconnectXenServer()
        {
            this.mSession.logout();
        }
        
    }
}
