// Stand-in for the Uduino Arduino plug-in: no board here; what the board gets is written out, and the
// lines that the host says the board sends reach the OnDataReceived handlers.
using System.Linq;

using UnityEngine;

namespace Uduino {
    public class UduinoDevice {
    }

    public delegate void OnDataReceivedEvent(string data, UduinoDevice device);

    public class UduinoManager : MonoBehaviour {
        public event OnDataReceivedEvent OnDataReceived;
        readonly UduinoDevice board = new UduinoDevice();

        public void sendCommand(string command, params object[] args) {
            Debug.Log("Arduino gets: " + string.Join(" ", args.Prepend(command)));
        }

        /// The board sends a line
        public void Receive(string data) {
            OnDataReceived?.Invoke(data, board);
        }
    }
}
