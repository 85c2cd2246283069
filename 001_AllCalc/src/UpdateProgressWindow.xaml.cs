/*
 * Shows the progress of an update in a window driven by plain status messages. UpdateProgress runs
 * each message on the window's dispatcher thread, picks a branch by matching Korean keywords in a
 * fixed order, and rewrites the status texts. A file counter and a file total are shared by these
 * methods; the total comes from SetTotalFiles, SetFileList or a "총 N개 파일" message, and until it is
 * positive, download messages advance the counter without moving the bar. The bar is drawn by
 * setting its width to a fraction of its parent's width. Completion, "latest version" and error
 * paths close the window on a timer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AllCalc.Models;

namespace AllCalc
{
    /// <summary>
    /// UpdateProgressWindow.xaml에 대한 상호 작용 논리
    /// 깔끔한 업데이트 진행 화면
    /// </summary>
    public partial class UpdateProgressWindow : Window
    {
        /// <summary>
        /// Number of files expected; while it is 0 the file count reads as still checking and the
        /// bar is not moved by download messages.
        /// </summary>
        private int _totalFiles = 0;
        /// <summary>
        /// Count of "다운로드 중:" messages received since the total was last set; it is not capped, so
        /// it can exceed the total.
        /// </summary>
        private int _currentFileIndex = 0;

        public UpdateProgressWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Lets the window be dragged by its title bar.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DragMove();
        }
        
        /// <summary>
        /// 전체 파일 개수 설정
        /// </summary>
        public void SetTotalFiles(int total)
        {
            _totalFiles = total;
            // Resetting the counter means a new total restarts the count from 0/total, even in the
            // middle of a download.
            _currentFileIndex = 0;
            Console.WriteLine($"[UpdateProgressWindow] SetTotalFiles: {total}, Reset currentIndex to 0");
            UpdateFileCount();
        }

        public void UpdateProgress(string message)
        {
            // 강제 UI 업데이트
            this.Dispatcher.Invoke(() =>
            {
                Console.WriteLine($"[UpdateProgressWindow] Received: {message}");
                
                // "다운로드 중: 파일명" 형식 파싱
                if (message.StartsWith("다운로드 중:"))
                {
                    // This prefix check runs before the broader Contains("다운로드 중") branch, so only
                    // messages with the colon advance the counter; ones without it only change the
                    // main status.
                    _currentFileIndex++;
                    var fileName = message.Substring("다운로드 중:".Length).Trim();
                    CurrentFileText.Text = $"다운로드 중: {fileName}";
                    UpdateFileCount();
                    Console.WriteLine($"[UpdateProgressWindow] Download progress - File {_currentFileIndex}/{_totalFiles}: {fileName}");
                    
                    // 진행률 바 업데이트 (다운로드 단계: 0~100%)
                    if (_totalFiles > 0)
                    {
                        // 항상 파일 인덱스 기반으로 진행률 계산
                        double progress = (double)_currentFileIndex / _totalFiles;
                        Console.WriteLine($"[UpdateProgressWindow] Calling UpdateProgressBar with calculated progress: {progress:P0}");
                        // Worked example: the third download message with a total of 5 gives 3/5 =
                        // 0.6, so the bar fills 60%.
                        UpdateProgressBar(progress);
                    }
                    else
                    {
                        Console.WriteLine($"[UpdateProgressWindow] WARNING: _totalFiles is 0, cannot update progress bar");
                    }
                }
                else if (message.Contains("업데이트 확인"))
                {
                    MainStatusText.Text = "업데이트를 확인하고 있습니다...";
                    CurrentFileText.Text = "서버에서 업데이트 정보를 가져오는 중...";
                }
                else if (message.Contains("업데이트 목록"))
                {
                    MainStatusText.Text = "업데이트 목록을 가져오고 있습니다...";
                    CurrentFileText.Text = "필요한 파일 목록 확인 중...";
                }
                else if (message.StartsWith("총") && message.Contains("개 파일"))
                {
                    // "총 5개 파일 발견!" 형식
                    var parts = message.Split(' ');
                    // For "총 5개 파일 발견!" the space split gives "총", "5개", "파일", "발견!"; parts[1]
                    // without "개" is "5", which parses to 5. If parsing fails, the total is left
                    // unchanged.
                    if (parts.Length >= 2 && int.TryParse(parts[1].Replace("개", ""), out int total))
                    {
                        // This also resets the file counter to 0.
                        SetTotalFiles(total);
                        Console.WriteLine($"[UpdateProgressWindow] Total files set to: {total}");
                    }
                    MainStatusText.Text = "업데이트 파일을 준비하고 있습니다...";
                    CurrentFileText.Text = message;
                }
                else if (message.Contains("다운로드 중"))
                {
                    MainStatusText.Text = "업데이트 파일을 다운로드하고 있습니다...";
                }
                else if (message.Contains("업데이터 실행"))
                {
                    // 다운로드 완료, 설치 단계
                    MainStatusText.Text = "업데이트를 적용하고 있습니다...";
                    // This branch comes before the "완료" check, so a message containing both
                    // keywords is shown as the install step and the window stays open.
                    CurrentFileText.Text = "잠시 후 프로그램이 재시작됩니다...";
                    DetailStatusText.Text = "업데이트가 거의 완료되었습니다!";
                    DetailStatusText.Visibility = Visibility.Visible;
                    
                    // 100% 유지
                    UpdateProgressBar(1.0);
                }
                else if (message.Contains("완료"))
                {
                    MainStatusText.Text = "업데이트가 완료되었습니다!";
                    CurrentFileText.Text = "";
                    // Set here as well because UpdateProgressBar(1.0) writes the same value from
                    // the clamped progress.
                    ProgressText.Text = "100%";
                    UpdateProgressBar(1.0);
                    DetailStatusText.Text = "잠시 후 프로그램이 재시작됩니다.";
                    DetailStatusText.Visibility = Visibility.Visible;
                    
                    // 2초 후 창 닫기 (업데이터가 실행될 시간)
                    var timer = new System.Windows.Threading.DispatcherTimer();
                    // The timer runs on this window's dispatcher, so Close is called on the UI
                    // thread about two seconds after the message arrives.
                    timer.Interval = TimeSpan.FromSeconds(2);
                    timer.Tick += (s, e) =>
                    {
                        timer.Stop();
                        Close();
                    };
                    timer.Start();
                }
                else if (message.Contains("실패") || message.Contains("오류"))
                {
                    // Because "완료" is checked first, a message that contains both "완료" and "실패" or
                    // "오류" is treated as a success.
                    Console.WriteLine($"[UpdateProgressWindow] Error/Failure: {message}");
                    MainStatusText.Text = "업데이트 실패";
                    CurrentFileText.Text = "";
                    ProgressText.Text = "";
                    
                    // 사용자 친화적 에러 메시지
                    string friendlyError = "업데이트 중 문제가 발생했습니다.\n잠시 후 다시 시도해주세요.";
                    DetailStatusText.Text = friendlyError;
                    // The orange-red foreground stays in place for any later message that shows
                    // DetailStatusText.
                    DetailStatusText.Foreground = System.Windows.Media.Brushes.OrangeRed;
                    DetailStatusText.Visibility = Visibility.Visible;
                    
                    Console.WriteLine($"[UpdateProgressWindow] Error/Failure: {message}");
                }
                else if (message.Contains("최신 버전"))
                {
                    // Reached only when no earlier keyword matched, so a message containing "완료"
                    // never gets here.
                    MainStatusText.Text = "최신 버전입니다";
                    CurrentFileText.Text = "";
                    DetailStatusText.Text = "이미 최신 버전을 사용 중입니다.";
                    DetailStatusText.Visibility = Visibility.Visible;
                    
                    // 2초 후 창 닫기
                    var timer = new System.Windows.Threading.DispatcherTimer();
                    timer.Interval = TimeSpan.FromSeconds(2);
                    timer.Tick += (s, e) =>
                    {
                        timer.Stop();
                        Close();
                    };
                    timer.Start();
                }
                else
                {
                    // 기타 메시지
                    CurrentFileText.Text = message;
                }
            });
        }
        
        private void UpdateFileCount()
        {
            // Shows "n/total 파일" once a total is known, otherwise a checking placeholder.
            if (_totalFiles > 0)
            {
                FileCountText.Text = $"{_currentFileIndex}/{_totalFiles} 파일";
            }
            else
            {
                FileCountText.Text = "파일 확인 중...";
            }
        }
        
        private void UpdateProgressBar()
        {
            if (_totalFiles > 0)
            {
                // Computes the same ratio as the download branch from the current counter and
                // total.
                double progress = (double)_currentFileIndex / _totalFiles;
                Console.WriteLine($"[UpdateProgressWindow] UpdateProgressBar() called - Current: {_currentFileIndex}, Total: {_totalFiles}, Progress: {progress:P0}");
                UpdateProgressBar(progress);
            }
            else
            {
                Console.WriteLine($"[UpdateProgressWindow] UpdateProgressBar() called but _totalFiles is 0");
            }
        }
        
        /// <summary>
        /// 진행률 바 업데이트 (0.0 ~ 1.0)
        /// </summary>
        private void UpdateProgressBar(double progress)
        {
            // Clamps the input to 0..1, so a counter above the total still draws a full bar.
            progress = Math.Max(0, Math.Min(1, progress));
            Console.WriteLine($"[UpdateProgressWindow] UpdateProgressBar called with progress: {progress:P0}");
            
            // ProgressBar의 부모 Grid(진행률 컨테이너)의 실제 너비 가져오기
            var container = ProgressBar.Parent as FrameworkElement;
            if (container == null)
            {
                Console.WriteLine($"[UpdateProgressWindow] Container is null!");
                return;
            }
            
            // Fallback width used when the container reports no width even after a forced layout
            // pass.
            double containerWidth = 460; // 기본값
            
            // 창이 로드되었는지 확인
            if (!this.IsLoaded)
            {
                Console.WriteLine($"[UpdateProgressWindow] Window not loaded yet, waiting...");
                // Runs a layout pass so ActualWidth can be valid when progress arrives before the
                // window has loaded.
                this.UpdateLayout();
            }
            
            // 컨테이너의 실제 렌더링 너비 확인
            if (container.ActualWidth > 0)
            {
                containerWidth = container.ActualWidth;
            }
            else
            {
                // ActualWidth가 아직 계산되지 않았으면 강제로 계산
                container.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                // Measuring with infinite space and arranging at the desired size gives the
                // container a width of its own when it has not been laid out yet.
                container.Arrange(new System.Windows.Rect(container.DesiredSize));
                containerWidth = container.ActualWidth > 0 ? container.ActualWidth : 460;
            }
            
            // Keeps the bar at least 1 pixel wide even at 0%; for example, 0.6 of a 460-pixel
            // container gives 276 pixels.
            double targetWidth = Math.Max(1, containerWidth * progress);
            
            Console.WriteLine($"[UpdateProgressWindow] Progress: {progress:P0}, Container: {containerWidth}px, Target: {targetWidth}px, Current: {ProgressBar.Width}px");
            
            // ProgressBar의 Width 설정
            ProgressBar.Width = targetWidth;
            
            // 레이아웃 업데이트 강제 실행
            ProgressBar.UpdateLayout();
            
            // The cast truncates, so 0.999 is shown as 99% and only exactly 1.0 shows 100%.
            int progressPercent = (int)(progress * 100);
            ProgressText.Text = $"{progressPercent}%";
            
            Console.WriteLine($"[UpdateProgressWindow] Set ProgressText to {progressPercent}%, ProgressBar.Width = {ProgressBar.Width}px");
            
            // 100% 완료 시 초록색으로
            if (progress >= 1.0)
            {
                // Once the bar turns green, it keeps that colour; no path here sets it back.
                ProgressBar.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 150, 0));
                Console.WriteLine($"[UpdateProgressWindow] Progress completed - changed color to green");
            }
        }

        public void ShowError(string errorMessage)
        {
            // Invoke waits until the UI work is done, so the caller is blocked until the texts are
            // set.
            this.Dispatcher.Invoke(() =>
            {
                MainStatusText.Text = "업데이트 오류";
                CurrentFileText.Text = "";
                DetailStatusText.Text = "업데이트 중 문제가 발생했습니다.\n잠시 후 다시 시도해주세요.";
                DetailStatusText.Foreground = System.Windows.Media.Brushes.OrangeRed;
                DetailStatusText.Visibility = Visibility.Visible;
                
                var timer = new System.Windows.Threading.DispatcherTimer();
                // The window stays open for five seconds so the error message can be read.
                timer.Interval = TimeSpan.FromSeconds(5);
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    Close();
                };
                timer.Start();
            });
        }
        
        public void SetFileList(System.Collections.Generic.List<UpdateItem> items)
        {
            if (items != null)
            {
                // The list's count becomes the file total and the counter resets; a null list is
                // ignored and leaves the current total in place.
                SetTotalFiles(items.Count);
            }
        }
    }
}
