using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace ECGManager
{
    /// <summary>
    /// The program: opens the ECG program on the patients that the hub sends, and sends the requests
    /// typed on its console.
    /// </summary>
    internal class ECGManager
    {
        /// <summary>
        /// The public Send methods of ClientConnection, which the typed commands name.
        /// </summary>
        private static readonly MethodInfo[] SendMethods = typeof(ClientConnection)
            .GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
            .Where(method => method.Name.StartsWith("Send")).ToArray();

        private readonly string _ecgProgram;
        private ClientConnection _connection;
        private Process _ecgProcess = null;

        private ECGManager(string ecgProgram)
        {
            _ecgProgram = ecgProgram;
        }

        /// <summary>
        /// Takes subKey ipAddr port ecgProgram, and runs until Close or until the hub hangs up.
        /// </summary>
        public static void Main(string[] args)
        {
            ECGManager app = new ECGManager(args[3]);
            app._connection = new ClientConnection(args[0], args[1], int.Parse(args[2]));
            app._connection._MainApp = app;
            app._connection.Connect();

            TextReader commands = Console.In;
            new Thread(() =>
            {
                for (string line; (line = commands.ReadLine()) != null;)
                    app.RunCommand(line);
            }) { IsBackground = true }.Start();

            app._connection.WaitForClose();
        }

        /// <summary>
        /// Opens the ECG program on the patient, after stopping the one started before.
        /// </summary>
        public bool ProcessCreatePatientReqCmd(string name, string number, string gender, string birthdate,
                                               string loggedInUserName, string referringPhys)
        {
            StopCardioPerfect();
            try
            {
                _ecgProcess = Process.Start(_ecgProgram, new[] { name, number, gender, birthdate, loggedInUserName, referringPhys });
                return true;
            }
            catch (Win32Exception)
            {
                return false;
            }
        }

        public void StopCardioPerfect()
        {
            if (_ecgProcess != null && !_ecgProcess.HasExited)
                _ecgProcess.Kill();
            _ecgProcess = null;
        }

        public void Close()
        {
            _connection.Close();
        }

        /// <summary>
        /// Runs one typed command: the name of a Send method, then its arguments by enum name.
        /// </summary>
        private void RunCommand(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            MethodInfo method = SendMethods.FirstOrDefault(send => words.Length > 0 && send.Name == words[0]);
            ParameterInfo[] parameters = method?.GetParameters();
            if (method == null || parameters.Length != words.Length - 1
                || parameters.Where((parameter, i) => !Enum.IsDefined(parameter.ParameterType, words[i + 1])).Any())
            {
                Console.WriteLine("usage: " + string.Join(" | ", SendMethods.Select(send =>
                    send.Name + string.Concat(send.GetParameters().Select(parameter => " " + parameter.ParameterType.Name)))));
                return;
            }
            method.Invoke(_connection, parameters.Select((parameter, i) => Enum.Parse(parameter.ParameterType, words[i + 1])).ToArray());
        }
    }
}
