using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace RalbeDex
{
    public partial class MainWindow : Window
    {
        private void OpenChannelTypePicker() { throw new NotImplementedException("area F"); }
        private string NormalizePhoneForAllowlist(string raw) { throw new NotImplementedException("area F"); }
        private bool SaveWhatsAppAllowlistConfig(string phone) { throw new NotImplementedException("area F"); }
        private void RestartThenOpenWhatsAppLogin() { throw new NotImplementedException("area F"); }
        private bool SaveTelegramTokenConfig(string token) { throw new NotImplementedException("area F"); }
        private bool ApproveTelegramPairing(string code) { throw new NotImplementedException("area F"); }
        private bool CheckOpenclawVersion(string cmdPath, out string err) { throw new NotImplementedException("area G"); }
        private bool EnsureFeishuPlugin(string cmdPath, out string err) { throw new NotImplementedException("area G"); }
        private bool RunFeishuDeviceFlow(string domain, Action<string> setStatus, Action<string> setVerificationUrl, Func<bool> isCancelled, out string verifiedDomain, out string appId, out string appSecret, out string verificationUrl, out string err) { throw new NotImplementedException("area G"); }
        private bool VerifyFeishuCredential(string appId, string appSecret, out string err) { throw new NotImplementedException("area G"); }
        private bool SaveFeishuQuickConfig(string cmdPath, string domain, string appId, string appSecret, string verificationUrl, out string err) { throw new NotImplementedException("area G"); }
        private bool SaveFeishuConfig(string domain, string appId, string appSecret) { throw new NotImplementedException("area G"); }
        private bool RestartAndCheckHealth(string cmdPath, out string err) { throw new NotImplementedException("area G"); }
        private void FinishWeixinDialog(Window dialog, Button btnRun, Button btnCancel, bool ok, TextBlock status, string err) { throw new NotImplementedException("area H"); }
        private sealed partial class bh
        {
            public Window dialog; public TextBlock status; public TextBox output; public Button btnCancel; public MainWindow me;
            public bool[] cancelled; public bool sawSuccess, restartHandled, windowClosed; public Process proc;
            public Action<string> setStatus, append; public Func<string, string> extractUrl; public Action<string> handleRestartAndClose;
            internal sealed partial class bi { public bh mn; public string msg; }
        }
        void EnsureSkillPromptCommandRegistered() { throw new NotImplementedException("area I"); }
        void ApplyPromptInjectionCurrentUrl() { throw new NotImplementedException("area I"); }
        void SendThemeColorToJs() { throw new NotImplementedException("area I"); }
        string BuildNavBarStyle() { throw new NotImplementedException("area I"); }
        void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e) { throw new NotImplementedException("area I"); }
        void OnInternalWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e) { throw new NotImplementedException("area I"); }
        void OnDiagnosticAssetWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e) { throw new NotImplementedException("area I"); }
    }
}
