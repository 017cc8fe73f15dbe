/*
 * Runs one credential request at a time, turning the manager's id, key and clock events into its
 * own events plus a completion event once all three have arrived. requestSecureToken creates a
 * fresh SecureTokenManager, subscribes to it and sets a countdown that each value handler lowers.
 * A failure zeroes the count and stops queued token requests without raising completion.
 * SecureRequestActive lets callers poll whether answers are still outstanding.
 */
using System;
using System.Net;

namespace Nokia.Browsing.Services.Controls.Elvelix
{
    public class SecureTokenUpdater
    {

        public delegate void SecureTokenUpdaterEventHandler(object sender, String aData);
        public event SecureTokenUpdaterEventHandler NewDeviceId;
        public event SecureTokenUpdaterEventHandler NewDeviceKey;
        public event SecureTokenUpdaterEventHandler NewDeviceUTC;
        public event SecureTokenUpdaterEventHandler NewDeviceUpdateComplete;

        public DnsEndPoint ACAServerSsl { get; set; }
        public DnsEndPoint ACAServerTcp { get; set; }

        /// <summary>
        /// Counts the value events still expected; 0 means idle, finished or failed.
        /// </summary>
        public int secureRequestAwaitingResponse;
        private SecureTokenManager secureTokenManager;
        private ConnectionManager.ConnectionManager connectionManager;

        public SecureTokenUpdater(DnsEndPoint aACAServerTcp, DnsEndPoint aACAServerSsl,
        ConnectionManager.ConnectionManager cm)
        {
            ACAServerSsl = aACAServerSsl;
            ACAServerTcp = aACAServerTcp;
            connectionManager = cm;
        }

        public void requestSecureToken()
        {
            // A new manager for each call, so handlers attached to an earlier manager are not
            // reached through this path again.
            secureTokenManager = new SecureTokenManager();
            secureTokenManager.ACAServerTcp = this.ACAServerTcp;
            secureTokenManager.ACAServerSsl = this.ACAServerSsl;
            secureTokenManager.UpdateDeviceId += new SecureTokenManager.SecureTokenManagerEventHandler(UpdateNewDeviceId);
            secureTokenManager.UpdateDeviceKey += new SecureTokenManager.SecureTokenManagerEventHandler(UpdateNewDeviceKey);
            secureTokenManager.UpdateDeviceUTC += new SecureTokenManager.SecureTokenManagerEventHandler(UpdateNewDeviceUTC);
            secureTokenManager.NotifyFailure += new SecureTokenManager.SecureTokenManagerEventHandler(SecureRequestFailed);
            // The count is set before the request is queued, so an answer or failure that comes at
            // once is counted; three matches the id, key and clock events.
            secureRequestAwaitingResponse = 3;
            secureTokenManager.RequestSecureToken(connectionManager);
        }

        /// <summary>
        /// Each value handler forwards the value, lowers the count and detaches itself, so a repeat
        /// of the same event from this manager is not counted twice. Removing a newly built
        /// delegate works because delegate equality compares target and method.
        /// </summary>
        public void UpdateNewDeviceId(Object sender, String aData)
        {
            NewDeviceId(this, aData);
            secureRequestAwaitingResponse--;
            secureTokenManager.UpdateDeviceId -= new SecureTokenManager.SecureTokenManagerEventHandler(UpdateNewDeviceId);

            if (secureRequestAwaitingResponse == 0)
            {
                NewDeviceUpdateComplete(this, aData);
            }
        }

        public void UpdateNewDeviceKey(Object sender, String aData)
        {
            NewDeviceKey(this, aData);
            secureRequestAwaitingResponse--;
            secureTokenManager.UpdateDeviceKey -= new SecureTokenManager.SecureTokenManagerEventHandler(UpdateNewDeviceKey);


            if (secureRequestAwaitingResponse == 0)
            {
                NewDeviceUpdateComplete(this, aData);
            }
        }

        public void UpdateNewDeviceUTC(Object sender, String aData)
        {
            NewDeviceUTC(this, aData);
            secureRequestAwaitingResponse--;
            secureTokenManager.UpdateDeviceUTC -= new SecureTokenManager.SecureTokenManagerEventHandler(UpdateNewDeviceUTC);
            // With the manager's order of id, key and clock, the count goes 3, 2, 1, 0, so
            // completion fires from this handler and aData is the clock value.
            if (secureRequestAwaitingResponse == 0)
            {
                NewDeviceUpdateComplete(this, aData);
            }
        }

        public void SecureRequestFailed(Object sender, String aData)
        {
            // Values already forwarded before the failure stay forwarded, and
            // NewDeviceUpdateComplete is not raised.
            secureRequestAwaitingResponse = 0;
            connectionManager.Stop((int)ConnectionManager.ConnectionManager.RequestType.TokenRequest);
        }

        public bool SecureRequestActive()
        {
            // A negative count is reset to 0, so it reads as idle.
            if (secureRequestAwaitingResponse < 0)
            {
                secureRequestAwaitingResponse = 0;
            }
            return secureRequestAwaitingResponse > 0;
        }
    }
}
