/*
 * Fetches the account balance off the UI thread. It runs a PowerShell script that calls the API's
 * user/balance endpoint with the given key as a bearer token, reads two display fields from the
 * returned object, and posts one label update back through the Dispatcher. Any failure leaves the
 * text null and shows the unknown-balance label.
 */
using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
namespace RalbeDex
{
    public partial class MainWindow : Window
    {
        // 异步拉取余额，不阻塞 UI
        private void FetchAndUpdateBalanceAsync(string key)
        {
            Task.Run(() => {
                string balanceText = null, todayUsedText = null;
                Runspace rs = RunspaceFactory.CreateRunspace();
                ((dynamic)rs).ApartmentState = System.Threading.ApartmentState.STA;
                PowerShell ps = PowerShell.Create();
                try {
                    rs.Open(); ps.Runspace = rs;
                    // The script swallows request errors, so a failed or timed-out call (8
                    // seconds) returns an empty hashtable instead of throwing.
                    ps.AddScript(@"param($b,$k) $h=@{Authorization=""Bearer $k""}; $r=@{}; try{$r.balance=Invoke-RestMethod ""$b/user/balance"" -Headers $h -TimeoutSec 8}catch{}; return $r")
                      .AddParameter("b", _apiBase)
                      .AddParameter("k", key);
                    var res = ps.Invoke();
                    if (res != null && res.Count > 0 && res[0] != null) {
                        dynamic r = res[0];
                        dynamic bl = null;
                        // Any failure reading the balance entry is treated the same as no balance.
                        try { bl = r.balance; } catch { }
                        if (bl != null) {
                            string bAmt = "", tu = "";
                            try { bAmt = bl.balanceDisplay.ToString(); } catch { }
                            try { tu = bl.todayUsedDisplay.ToString(); } catch { }
                            // Example: balanceDisplay 12.5 gives the prefix plus "12.5 Token". A
                            // missing field gives the prefix plus "--", which still counts as a
                            // known balance.
                            balanceText = I18n.T("BalancePrefix") + (string.IsNullOrEmpty(bAmt) ? "--" : (bAmt + " Token"));
                            // An empty today-used value leaves that label blank instead of
                            // formatting an empty value.
                            todayUsedText = string.IsNullOrEmpty(tu) ? "" : string.Format(I18n.T("TodayUsedFmt"), tu);
                        }
                    }
                } catch {} finally { try { ps.Dispose(); } catch {} try { rs.Close(); } catch {} }
                // 回主线程更新（整体原子刷新）
                Dispatcher.BeginInvoke(new System.Action(() => {
                    // Only a non-empty balanceText updates both labels. Otherwise just the balance
                    // label changes, and the today-used label keeps its previous text.
                    if (!string.IsNullOrEmpty(balanceText)) {
                        _lblBalance.Text = balanceText;
                        _lblTodayUsed.Text = todayUsedText ?? "";
                    } else {
                        _lblBalance.Text = I18n.T("BalanceUnknown");
                    }
                }));
            });
        }
    }
}
