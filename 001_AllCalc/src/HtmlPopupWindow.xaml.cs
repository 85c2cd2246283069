/*
 * Shows an HTML string or a URL in a WebView2 control inside a WPF window, and lets page script
 * close, resize or drag that window. Content passed in before the WebView2 core is ready is kept
 * in fields, and the async setup loads it once the core exists. After that, the load methods
 * navigate right away. Page messages are JSON objects whose "action" key picks the window
 * operation. Setup and message errors are only written to the console.
 */
using System;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using System.Web.Script.Serialization;
using System.Collections.Generic;

namespace AllCalc
{
    public partial class HtmlPopupWindow : Window
    {
        private string _htmlContent;
        private string _url;
        /// <summary>
        /// Becomes true only after EnsureCoreWebView2Async completes, and tells the load methods
        /// whether to navigate now or just store the content.
        /// </summary>
        private bool _isInitialized = false;

        public HtmlPopupWindow()
        {
            InitializeComponent();
            // InitializeAsync is async void, so the constructor returns before the core is ready,
            // and a LoadHtml or LoadUrl call made next is deferred.
            InitializeAsync();
        }

        private async void InitializeAsync()
        {
            try
            {
                await webView.EnsureCoreWebView2Async();
                _isInitialized = true;

                // 웹 메시지 수신 설정
                webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
                
                // 새 창 요청 처리
                webView.CoreWebView2.NewWindowRequested += (s, e) =>
                {
                    e.Handled = true; // 새 창 요청 차단
                };

                // 개발자 도구 비활성화
                webView.CoreWebView2.Settings.AreDevToolsEnabled = false;

                // HTML 컨텐츠가 설정되어 있으면 로드
                if (!string.IsNullOrEmpty(_htmlContent))
                {
                    // Stored HTML wins over a stored URL when both were set before setup finished.
                    webView.NavigateToString(_htmlContent);
                }
                else if (!string.IsNullOrEmpty(_url))
                {
                    webView.Source = new Uri(_url);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[HtmlPopupWindow] Initialization error: {ex.Message}");
            }
        }

        private void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // The page is expected to post a JSON string such as
                // {"action":"resize","width":400,"height":300}, which becomes a 400 by 300 window.
                string message = e.TryGetWebMessageAsString();
                var serializer = new JavaScriptSerializer();
                var messageData = serializer.Deserialize<Dictionary<string, object>>(message);

                if (messageData != null && messageData.ContainsKey("action"))
                {
                    // Unknown actions fall through the switch and do nothing.
                    switch (messageData["action"].ToString())
                    {
                        case "close":
                            this.Close();
                            break;
                        case "resize":
                            if (messageData.ContainsKey("width") && messageData.ContainsKey("height"))
                            {
                                this.Width = Convert.ToDouble(messageData["width"]);
                                this.Height = Convert.ToDouble(messageData["height"]);
                            }
                            break;
                        case "move":
                            if (messageData.ContainsKey("startDrag") && Convert.ToBoolean(messageData["startDrag"]))
                            {
                                // DragMove needs the left mouse button to be down; otherwise it
                                // throws and the catch below logs it.
                                this.DragMove();
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[HtmlPopupWindow] Message processing error: {ex.Message}");
            }
        }

        public void LoadHtml(string htmlContent)
        {
            _htmlContent = htmlContent;
            // Before setup, the content is only stored and is loaded by InitializeAsync.
            if (_isInitialized && webView != null)
            {
                webView.NavigateToString(htmlContent);
            }
        }

        public void LoadUrl(string url)
        {
            _url = url;
            if (_isInitialized && webView != null)
            {
                // A relative or malformed string makes new Uri throw here, and nothing catches it.
                webView.Source = new Uri(url);
            }
        }

        public void SetSize(double width, double height)
        {
            this.Width = width;
            this.Height = height;
        }

        public void SetPosition(double left, double top)
        {
            this.Left = left;
            this.Top = top;
        }
    }
}
