/*
 * Holds one wireless network entry found while auto-connecting, so that a later rescan can be
 * compared against it. The class keeps its SSID, signal quality, security and connection state,
 * plus flags for the rescan check and for the list screen. Copy builds a new entry from selected
 * fields.
 */
using System.Net.NetworkInformation;
using SolsaFen;

namespace LanveNia
{
    // 自動接続中のBSSIDを管理する
    // 再検索時の情報比較用
    public class BssInfo
    {
        public Wlan.WlanAvailableNetwork NetInfo;

        /// <summary>
        /// The copy gets the connection flag, signal, SSID, security flag, rescan flag, status and
        /// NetInfo. EncryptKind, DisplayChecked and DisplayModifyed start at their defaults in the
        /// copy.
        /// </summary>
        public BssInfo Copy()
        {
            BssInfo bssInfo = new BssInfo();
            bssInfo.bConnection = this.bConnection;
            bssInfo.SignalQ = this.SignalQ;
            bssInfo.SSID = this.SSID;
            bssInfo.UseSecurity = this.UseSecurity;

            bssInfo.bReScanCheck = this.bReScanCheck;
            bssInfo.ConnectionStatus = this.ConnectionStatus;
            bssInfo.NetInfo = this.NetInfo;

            return bssInfo;

        }

        public string SSID = "";
        public int SignalQ = 0;
        public bool UseSecurity = false;
        public bool bConnection = false;
        // 検索ﾁｪｯｸ用
        public bool bReScanCheck = false;
        public Ics.ProfileAuthentication EncryptKind = Ics.ProfileAuthentication.none;
        public enum BssConnectionStatus
        {
            Connected,
            Connecting,
            FailConnection,
            No
        }

        /// <summary>
        /// Starts at No until the code that manages connections sets another status.
        /// </summary>
        public BssConnectionStatus ConnectionStatus = BssConnectionStatus.No;

        //リストアップ画面表示用のchecked状態を覚えておく。
        //直接リストアップ画面を参照しない。
        public bool DisplayChecked = false;
        // 画面の更新チェック用
        public bool DisplayModifyed = false;

    }
}
