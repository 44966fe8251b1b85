/*
 * Copies the test's output folder (the built backend and its config) into a new temp folder and
 * runs it there as a separate process under script, which gives it a pseudo-terminal. Every caller
 * here edits the copied Backend.exe.config with SetAppSetting before Start. Stdout and stderr go
 * into one buffer, which Output and WaitForOutput read. Stop sends Ctrl+C through the terminal and
 * returns the exit code. Dispose kills a process that is still running and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Alvedor.InfoCenter.OnPremisesBackend.Tests
{
    // The built service in a folder of its own, started as `mono Backend.exe` on a terminal (script) and stopped with Ctrl+C.
    public class BuiltService : IDisposable
    {
        /// <summary>
        /// Output threads write to this buffer and the test thread reads it, so both Append and
        /// Output take the same lock.
        /// </summary>
        private readonly StringBuilder _output = new StringBuilder();
        private Process _process;

        public BuiltService()
        {
            Folder = Path.Combine(Path.GetTempPath(), "backend-" + Guid.NewGuid());
            Directory.CreateDirectory(Folder);
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }
        }

        public string Folder { get; }

        public string Output
        {
            get
            {
                lock (_output)
                {
                    return _output.ToString();
                }
            }
        }

        // An appSettings key, or an applicationSettings setting's name.
        public void SetAppSetting(string key, string value)
        {
            var path = Path.Combine(Folder, "Backend.exe.config");
            var config = XDocument.Load(path);
            // An appSettings entry is an add element with key and value attributes. If no such key
            // exists, the name is looked up among applicationSettings setting elements and their
            // value child. First throws InvalidOperationException when neither matches.
            var setting = config.Descendants("add").FirstOrDefault(e => (string)e.Attribute("key") == key);
            if (setting != null)
            {
                setting.SetAttributeValue("value", value);
            }
            else
            {
                config.Descendants("setting").First(e => (string)e.Attribute("name") == key).Element("value").Value = value;
            }
            config.Save(path);
        }

        public void Start()
        {
            // exec: a shell left waiting as mono's parent (dash, where SHELL is unset) would die of the Ctrl+C itself.
            var startInfo = new ProcessStartInfo("script", "-qfec \"exec mono Backend.exe\" /dev/null")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Mono hands Ctrl+C to Console.CancelKeyPress only on a terminal it drives, which TERM=dumb is not.
            startInfo.EnvironmentVariables["TERM"] = "xterm";
            _process = new Process { StartInfo = startInfo };
            // e.Data is null when a stream closes, and AppendLine then adds an empty line.
            _process.OutputDataReceived += (s, e) => Append(e.Data);
            _process.ErrorDataReceived += (s, e) => Append(e.Data);
            // script's -e option passes the child's exit status through, which is what Stop
            // returns. -f flushes output as it is written, -q suppresses script's own messages,
            // and /dev/null discards the typescript.
            _process.Start();
            // Asynchronous reading can only begin after Start. It keeps both pipes drained so the
            // child never blocks on a full buffer.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        private void Append(string line)
        {
            lock (_output)
            {
                _output.AppendLine(line);
            }
        }

        public void WaitForOutput(string text)
        {
            // Searches the whole accumulated output on each poll, so text printed before this call
            // also counts. On timeout, the message includes everything seen so far.
            StandIn.WaitUntil(() => Output.Contains(text), $"\"{text}\" in the output:\n{Output}");
        }

        public int Stop()
        {
            if (!_process.HasExited)
            {
                // U+0003 is the character a terminal turns into an interrupt. Written to script's
                // stdin, it reaches mono through the pseudo-terminal.
                _process.StandardInput.Write("\u0003");
                _process.StandardInput.Flush();
            }
            // Allows 20 seconds for shutdown before killing. The unbounded WaitForExit afterwards
            // makes sure ExitCode can be read, even after a kill.
            if (!_process.WaitForExit(20000))
            {
                _process.Kill();
            }
            _process.WaitForExit();
            return _process.ExitCode;
        }

        public void Dispose()
        {
            // _process is null when Start was never called. The folder is deleted in either case.
            if (_process != null && !_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit();
            }
            Directory.Delete(Folder, true);
        }
    }
}
