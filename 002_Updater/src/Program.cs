/*
 * Applies an update staged in a temporary folder to an install folder, driven by a list of
 * relative file paths read from update.json in that temporary folder. If any listed path ends in
 * the main executable's name, the run is treated as a full update: it waits for the given process
 * id to exit, or kills it, before copying, and starts the executable again afterwards. Every path
 * goes through IsInsideFolder before copying, and each copy is retried on IO errors. The temporary
 * folder is deleted only when no copy failed; otherwise the exit code is set to 1. Log writes
 * every step to the console and to a timestamped file in the system temp directory.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Updater
{
    /// <summary>
    /// One entry of update.json; the JSON keys are matched to the property names, and n holds a
    /// path relative to both the temporary and the install folder, with '/' or '\' separators.
    /// </summary>
    public class UpdateItem
    {
        public string n { get; set; }
        public string p { get; set; }
    }

    class Program
    {
        /// <summary>
        /// Null until Main sets it, so any Log call made before then goes to the console only.
        /// </summary>
        private static string logPath;
        private static void Log(string message)
        {
            string logMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
            Console.WriteLine(logMessage);
            
            // 로그 파일에도 저장
            if (!string.IsNullOrEmpty(logPath))
            {
                // Errors while writing the log file are swallowed, so a locked or unwritable log
                // never stops the update itself.
                try
                {
                    File.AppendAllText(logPath, logMessage + Environment.NewLine);
                }
                catch { }
            }
        }
        
        /// <summary>
        /// Resolves both paths to full form and checks that path starts with basePath plus a
        /// trailing separator, ignoring case. For example, with base C:\App, C:\App\lib\a.dll gives
        /// true, while C:\AppOld\a.dll and C:\App\..\x.dll give false.
        /// </summary>
        private static bool IsInsideFolder(string basePath, string path)
        {
            // An empty base is resolved against the current directory, the same way
            // Path.GetFullPath treats relative paths.
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? Directory.GetCurrentDirectory() : basePath);
            // Without the trailing separator, C:\App would count as a prefix of C:\AppOld and the
            // check would accept a sibling folder.
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Expects the temporary folder, the install folder and the process id, plus an optional
        /// version string. The exit code stays 0 unless a copy fails or an exception reaches the
        /// outer catch.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                // 로그 파일 설정
                logPath = Path.Combine(Path.GetTempPath(), $"Updater_{DateTime.Now:yyyyMMdd_HHmmss}.log");
                
                Log("[Updater] 업데이트 프로그램 시작");
                Log($"[Updater] Log file: {logPath}");
                Log($"[Updater] Current directory: {Directory.GetCurrentDirectory()}");
                Log($"[Updater] Arguments count: {args.Length}");
                
                // Too few arguments only logs usage and returns; ExitCode is still 0 here.
                if (args.Length < 3)
                {
                    Log("[Updater] 사용법: Updater.exe <temp_path> <target_path> <process_id> [new_version]");
                    Log("[Updater] 전달된 인자:");
                    for (int i = 0; i < args.Length; i++)
                    {
                        Log($"[Updater]   args[{i}] = {args[i]}");
                    }
                    return;
                }

                string tempPath = args[0];
                string installPath = args[1];
                // A non-numeric id throws FormatException, which the outer catch logs before
                // setting exit code 1.
                int processId = int.Parse(args[2]);
                string newVersion = args.Length >= 4 ? args[3] : ""; // 버전 정보 (선택적)
                
                Log($"[Updater] Temp path: {tempPath}");
                Log($"[Updater] Target path: {installPath}");
                Log($"[Updater] Process ID to wait: {processId}");
                Log($"[Updater] New version: {(string.IsNullOrEmpty(newVersion) ? "(not specified)" : newVersion)}");

                // update.json 파일 읽기
                string updateInfoPath = Path.Combine(tempPath, "update.json");
                if (!File.Exists(updateInfoPath))
                {
                    Log("[Updater] update.json을 찾을 수 없습니다.");
                    return;
                }

                string updateInfoContent = File.ReadAllText(updateInfoPath);
                var serializer = new JavaScriptSerializer();
                var updateItems = serializer.Deserialize<List<UpdateItem>>(updateInfoContent);
                
                // 전체 프로그램 업데이트 여부 확인 (AllCalc.exe가 포함되어 있는지)
                bool isFullProgramUpdate = false;
                // The name match ignores case and looks only at the end of n, so sub/allcalc.exe
                // also switches on full-update mode.
                foreach (var item in updateItems)
                {
                    if (item.n.EndsWith("AllCalc.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        isFullProgramUpdate = true;
                        break;
                    }
                }

                // 프로그램이 종료되기를 기다림 - 전체 업데이트인 경우에만
                if (isFullProgramUpdate)
                {
                    try
                    {
                        // GetProcessById throws ArgumentException when no process has this id,
                        // which the catch below treats as already exited.
                        Process mainProcess = Process.GetProcessById(processId);
                        Log($"[Updater] AllCalc.exe 업데이트 감지 - 종료 대기 중...");
                        // Polls up to 100 times with 100 ms pauses, about 10 seconds in all,
                        // before falling through to Kill.
                        for (int i = 0; i < 100; i++) // 최대 10초 대기
                        {
                            if (mainProcess.HasExited)
                            {
                                Log("[Updater] AllCalc.exe가 종료되었습니다.");
                                break;
                            }
                            Thread.Sleep(100);
                        }
                        
                        // 강제 종료가 필요한 경우
                        if (!mainProcess.HasExited)
                        {
                            // The 500 ms pause after Kill gives the process time to let go of its
                            // files before copying starts.
                            Log("[Updater] AllCalc.exe 강제 종료 시도...");
                            mainProcess.Kill();
                            Thread.Sleep(500);
                        }
                    }
                    catch (ArgumentException)
                    {
                        // 프로세스가 이미 종료됨
                        Log("[Updater] 프로세스가 이미 종료되었습니다.");
                    }
                }
                else
                {
                    Log($"[Updater] Non-EXE update - AllCalc.exe를 종료하지 않고 진행");
                }

                // 파일 업데이트
                Log("[Updater] 파일 업데이트 시작...");
                // Counts only copies that still fail after the retries; skipped paths and missing
                // source files are logged but not counted.
                int failedCount = 0;
                
                foreach (var item in updateItems)
                {
                    string relativePath = item.n;
                    
                    // Path.Combine returns the second argument unchanged when it is rooted, so an
                    // absolute n would escape both folders; the containment check below catches
                    // that, as well as ../ segments.
                    string sourcePath = Path.Combine(tempPath, relativePath.Replace('/', '\\'));
                    string targetPath = Path.Combine(installPath, relativePath.Replace('/', '\\'));
                    
                    // Entries that resolve outside either folder are skipped, e.g. n = ../x.dll
                    // resolves next to tempPath rather than inside it.
                    if (!IsInsideFolder(tempPath, sourcePath) || !IsInsideFolder(installPath, targetPath))
                    {
                        Log($"[Updater] 허용되지 않은 경로 건너뜀: {item.n}");
                        continue;
                    }
                    
                    if (!File.Exists(sourcePath))
                    {
                        Log($"[Updater] 소스 파일을 찾을 수 없음: {sourcePath}");
                        continue;
                    }

                    // 대상 디렉토리가 존재하지 않으면 생성
                    string targetDir = Path.GetDirectoryName(targetPath);
                    // Nested entries such as plugins/a.dll need their subfolder created in the
                    // install path before File.Copy can write there.
                    if (!Directory.Exists(targetDir))
                    {
                        Directory.CreateDirectory(targetDir);
                    }

                    // 파일 복사 (덮어쓰기)
                    try
                    {
                        // 여러 번 시도
                        for (int attempt = 0; attempt < 5; attempt++)
                        {
                            // Five attempts at most. An IOException on attempts 0 to 3 sleeps 500
                            // ms and retries. On attempt 4 the filter is false, so the exception
                            // reaches the outer catch and counts as a failure. Other exception
                            // types skip the retries at once.
                            try
                            {
                                File.Copy(sourcePath, targetPath, true);
                                Log($"[Updater] 업데이트 완료: {item.n}");
                                break;
                            }
                            catch (IOException) when (attempt < 4)
                            {
                                Thread.Sleep(500);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log($"[Updater] 파일 복사 실패 ({item.n}): {ex.Message}");
                        failedCount++;
                    }
                }
                
                // 버전 정보 처리 (AllCalc.exe가 실행 시 처리하므로 여기서는 로그만)
                if (!string.IsNullOrEmpty(newVersion))
                {
                    // The version argument has no effect on the files; it is only recorded in the
                    // log.
                    Log($"[Updater] Version {newVersion} will be handled by AllCalc.exe");
                }

                // 임시 폴더 정리 - 복사 실패가 있으면 다시 적용할 수 있도록 남기고 실패 코드로 종료
                if (failedCount > 0)
                {
                    Log($"[Updater] {failedCount}개 파일 복사 실패 - 임시 폴더 유지: {tempPath}");
                    // Keeping the temporary folder lets a later run apply the same update.json
                    // again; the exit code reports the failure to whoever launched the updater.
                    Environment.ExitCode = 1;
                }
                else
                {
                    try
                    {
                        // Deletes recursively, including update.json, so this staged update cannot
                        // be applied a second time.
                        Directory.Delete(tempPath, true);
                        Log("[Updater] 임시 파일 정리 완료");
                    }
                    catch (Exception ex)
                    {
                        Log($"[Updater] 임시 파일 정리 실패: {ex.Message}");
                    }
                }

                // 프로그램 재시작 - 전체 업데이트인 경우에만
                if (isFullProgramUpdate)
                {
                    // The restart always uses the install folder copy, which is the file just
                    // overwritten in a full update.
                    string executablePath = Path.Combine(installPath, "AllCalc.exe");
                    Log($"[Updater] === RESTART PHASE ===");
                    Log($"[Updater] Checking for AllCalc.exe at: {executablePath}");
                    
                    if (File.Exists(executablePath))
                    {
                        Log($"[Updater] AllCalc.exe found, preparing to restart...");
                        Log($"[Updater] File size: {new FileInfo(executablePath).Length} bytes");
                        
                        // 잠시 대기 - 파일 시스템이 안정화되도록
                        Thread.Sleep(500);
                        
                        // Shell execution with the install folder as working directory starts the
                        // program the way a user launch would, not as a child attached to this
                        // console.
                        ProcessStartInfo psi = new ProcessStartInfo
                        {
                            FileName = executablePath,
                            WorkingDirectory = installPath,
                            UseShellExecute = true,
                            WindowStyle = ProcessWindowStyle.Normal
                        };
                        
                        try
                        {
                            Log("[Updater] Starting AllCalc.exe...");
                            // With UseShellExecute, Process.Start can return null when no new
                            // process was created, which is logged instead of being treated as an
                            // exception.
                            Process newProcess = Process.Start(psi);
                            
                            if (newProcess != null)
                            {
                                Log($"[Updater] AllCalc.exe started successfully with PID: {newProcess.Id}");
                                // 잠시 대기하여 프로세스가 안정적으로 시작되도록
                                Thread.Sleep(1000);
                            }
                            else
                            {
                                Log("[Updater] Process.Start returned null");
                            }
                        }
                        catch (Exception ex)
                        {
                            Log($"[Updater] Failed to start AllCalc.exe: {ex.Message}");
                            Log($"[Updater] Exception type: {ex.GetType().Name}");
                            Log($"[Updater] Stack trace: {ex.StackTrace}");
                        }
                    }
                    else
                    {
                        // Listing the .exe files in the install folder helps show why the expected
                        // executable was missing.
                        Log($"[Updater] ERROR: AllCalc.exe not found at: {executablePath}");
                        Log($"[Updater] Directory contents:");
                        try
                        {
                            foreach (string file in Directory.GetFiles(installPath, "*.exe"))
                            {
                                Log($"[Updater]   - {Path.GetFileName(file)}");
                            }
                        }
                        catch (Exception ex)
                        {
                            Log($"[Updater] Could not list directory: {ex.Message}");
                        }
                    }
                }
                else
                {
                    Log($"[Updater] Non-EXE update - 프로그램 재시작 없음");
                }

                // The final message depends only on failedCount, so a failed restart still reports
                // success.
                Log(failedCount > 0 ? "[Updater] 업데이트 실패!" : "[Updater] 업데이트 완료!");
            }
            catch (Exception ex)
            {
                // Any exception that escapes the steps above ends the run here; later steps such
                // as cleanup and restart are skipped, so the temporary folder stays in place.
                Log($"[Updater] 오류 발생: {ex.Message}");
                Log($"[Updater] 스택 추적: {ex.StackTrace}");
                Environment.ExitCode = 1;
            }
        }
    }
}
