/*
 * Routes every outgoing line through one monitor. Send passes a line on at once or, while a token
 * is set, appends it to a queue; Unlock with that same token sends the queue in order and clears
 * it.
 */
using System;
using System.Collections.Generic;

namespace com.garrarel.snowstorm.rpc
{
    // While locked, calls are held back; they are sent, in order, when the current token unlocks.
    public class RPCLock
    {
        private readonly object _sync = new object();
        private readonly List<string> _held = new List<string>();
        private readonly Action<string> _send;
        private string _token;

        public RPCLock(Action<string> send)
        {
            _send = send;
        }

        public bool IsLocked
        {
            get { lock (_sync) return _token != null; }
        }

        public string Lock()
        {
            lock (_sync)
            {
                // A new Lock replaces any earlier token, so only the latest holder's Unlock
                // releases the queue.
                _token = Guid.NewGuid().ToString();
                return _token;
            }
        }

        public void Unlock(string token)
        {
            lock (_sync)
            {
                if (token == null || token != _token)
                    return;

                _token = null;
                // Sending while holding _sync keeps a concurrent Send from overtaking the held
                // lines.
                foreach (string line in _held)
                    _send(line);
                _held.Clear();
            }
        }

        public void Send(string line)
        {
            lock (_sync)
            {
                if (_token != null)
                    _held.Add(line);
                else
                    _send(line);
            }
        }
    }
}
