/*
 * Turns move and stop requests into repeated messages to the desk. MoveUp, MoveDown,
 * MoveToPosition and Stop only record a pending request under the lock, and may be called from any
 * thread. PulseCommand is called periodically; ApplicationWorker does so on each connection pass
 * for USB tables. Each pulse compares the pending request with the last one acted on and sends a
 * start, repeat or stop message. The constructor links the controller to its table.
 */
using System;
using System.Linq;

namespace SitStand
{
    /// <summary>
    /// Represents the controller of the T-Desk.
    /// </summary>
    public class TableController
    {
        /// <summary>
        /// NONE is the resting value for both the pending and the last request.
        /// </summary>
        private enum buttons
        {
            NONE,
            UP,
            DOWN,
            STOP,
            MOVE_TO_POSITION
        };

        private readonly ITable _table;
        /// <summary>
        /// _buttonPressed is the request waiting to be acted on; _lastButtonPressed is the movement
        /// PulseCommand last sent, or NONE after a stop.
        /// </summary>
        private buttons _buttonPressed = buttons.NONE;
        private buttons _lastButtonPressed = buttons.NONE;
        /// <summary>
        /// Shared by the request methods and PulseCommand so a request cannot change while a pulse
        /// is deciding what to send.
        /// </summary>
        private readonly object _lockObject = new object();

        /// <summary>
        /// The constructor for TableController
        /// </summary>
        /// <param name="table"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public TableController(ITable table)
        {
            if (table == null) 
                throw new ArgumentNullException(nameof(table));

            _table = table;

            // Registers itself on the table, so callers need not keep the new instance.
            _table.TableController = this;
        }

        /// <summary>
        /// PulseCommand changes state of T-Desk based on ButtonPressed.
        /// NOTE: This is mainly useful during USB communication, and should be called regurly when using usb.
        /// </summary>
        public void PulseCommand()
        {
            lock (_lockObject)
            {
                // Stop requested, or no request while a movement was last sent: send stop and
                // reset both fields to NONE.
                if (_buttonPressed == buttons.STOP || 
                    (_buttonPressed == buttons.NONE && (_lastButtonPressed == buttons.DOWN || _lastButtonPressed == buttons.UP || _lastButtonPressed == buttons.MOVE_TO_POSITION)))
                {
                    _table.SendMoveStopMessage();
                    _lastButtonPressed = buttons.NONE;
                    _buttonPressed = buttons.NONE;
                }
                else if((_buttonPressed == buttons.UP || _buttonPressed == buttons.DOWN || _buttonPressed == buttons.MOVE_TO_POSITION) &&
                    _lastButtonPressed != buttons.UP && _lastButtonPressed != buttons.DOWN && _lastButtonPressed != buttons.MOVE_TO_POSITION)
                {
                    // Start of a movement from rest: send its first message and remember it, so
                    // later pulses take the repeat branches below.
                    if(_buttonPressed == buttons.UP)
                    {
                        _table.SendMoveUpMessage();
                    }
                    else if(_buttonPressed == buttons.DOWN)
                    {
                        _table.SendMoveDownMessage();
                    }
                    else if(_buttonPressed == buttons.MOVE_TO_POSITION)
                    {
                        _table.SendMoveToPositionMessage();
                    }
                    _lastButtonPressed = _buttonPressed;
                }
                else if((_lastButtonPressed == buttons.UP && (_buttonPressed == buttons.DOWN || _buttonPressed == buttons.MOVE_TO_POSITION)) ||
                    (_lastButtonPressed == buttons.DOWN && (_buttonPressed == buttons.UP || _buttonPressed == buttons.MOVE_TO_POSITION)) ||
                    (_lastButtonPressed == buttons.MOVE_TO_POSITION && (_buttonPressed == buttons.UP || _buttonPressed == buttons.DOWN)))
                {
                    //if user presses up => starts moving up => presses down before stopping => stops movement
                    _table.SendMoveStopMessage();
                    // Both are cleared, so after a direction change the desk stays stopped until a
                    // new request. For example, MoveUp then a pulse sends up; MoveDown then a
                    // pulse sends stop; further pulses send nothing.
                    _lastButtonPressed = buttons.NONE;
                    _buttonPressed = buttons.NONE;
                }
                else if (_buttonPressed == buttons.UP)
                {
                    //Keep sending Move Up message.
                    _table.SendMoveUpMessage();
                    // Sending does not clear a held request, so each pulse repeats the message
                    // until Stop or another direction arrives.
                    _lastButtonPressed = _buttonPressed;
                }
                else if (_buttonPressed == buttons.DOWN)
                {
                    //Keep sending Move Down message.
                    _table.SendMoveDownMessage();
                    _lastButtonPressed = _buttonPressed;
                }
                else if (_buttonPressed == buttons.MOVE_TO_POSITION)
                {
                    //Keep sending Position message.
                    _table.SendMoveToPositionMessage();
                }
            }
        }

        /// <summary>
        /// Move the T-Desk to the supplied position in mm.
        /// </summary>
        /// <param name="position">Position in mm</param>
        public void MoveToPosition(int position)
        {
            // Negative positions are ignored and leave any pending request unchanged.
            if (position < 0)
                return;

            lock (_lockObject)
            {
                _buttonPressed = buttons.MOVE_TO_POSITION;
            }
        }

        /// <summary>
        /// Moves the T-Desk up.
        /// </summary>
        public void MoveUp()
        {
            lock (_lockObject)
            {
                _buttonPressed = buttons.UP;
            }
        }
            
        /// <summary>
        /// Mvoes the T-Desk down.
        /// </summary>
        public void MoveDown()
        {
            lock (_lockObject)
            {
                _buttonPressed = buttons.DOWN;
            }
        }

        /// <summary>
        /// Stops the T-Desk from moving up or down.
        /// </summary>
        public void Stop()
        {
            lock (_lockObject)
            {
                // Only recorded here; the stop message goes out at the next PulseCommand.
                _buttonPressed = buttons.STOP;
            }
        }
    }
}
