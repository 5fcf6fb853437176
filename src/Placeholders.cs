using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace RalbeDex
{
    public partial class MainWindow : Window
    {
        void EnsureSkillPromptCommandRegistered() { throw new NotImplementedException("area I"); }
        void ApplyPromptInjectionCurrentUrl() { throw new NotImplementedException("area I"); }
        void SendThemeColorToJs() { throw new NotImplementedException("area I"); }
        string BuildNavBarStyle() { throw new NotImplementedException("area I"); }
        void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e) { throw new NotImplementedException("area I"); }
        void OnInternalWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e) { throw new NotImplementedException("area I"); }
        void OnDiagnosticAssetWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e) { throw new NotImplementedException("area I"); }
    }
}
