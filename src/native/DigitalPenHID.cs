/*
 * Wraps a native digital pen library as one shared managed object: GetInstance creates it once
 * from a license byte array, and every later native call takes the handle stored at that point.
 * Start builds one delegate per native callback type, registers them through setDpHandlers and
 * then starts the pen, returning the native result as an ERROR_CODE. Each callback turns its ANSI
 * string pointers into strings and raises the matching public event, and does no work when nobody
 * has subscribed. The request methods return nothing, so any answer can only come back through the
 * events. Stop and the finalizer share the unLoad flag to decide whether the pen still needs
 * stopping.
 */
namespace DrateRo.HID {
    using System;
    using System.Runtime.InteropServices;

    public class DigitalPenHID {
        /// <summary>
        /// Creates the native object from the license bytes and their length; the returned pointer
        /// is kept in digitalPenHIDPtr and passed as the first argument to every other import.
        /// </summary>
        [DllImport("DrateRo.dll", CallingConvention=CallingConvention.Cdecl)]
        private static extern IntPtr getDigitalPenHIDInstance (byte[] dat, int nlen);

        /// <summary>
        /// Takes the handle by reference, so the native side can write back to the managed field;
        /// it is called only from the finalizer.
        /// </summary>
        [DllImport("DrateRo.dll", CallingConvention=CallingConvention.Cdecl)]
        private static extern void destoryDigitalPenHID (ref IntPtr p);

        /// <summary>
        /// Returns an int that Start casts to ERROR_CODE, where 0 means success.
        /// </summary>
        [DllImport("DrateRo.dll", CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
        private static extern int startPen (IntPtr digitalPen);

        [DllImport("DrateRo.dll", CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
        private static extern void stopPen (IntPtr digitalPen);

        /// <summary>
        /// Each set...Handler import gives the native side a function pointer made from a delegate,
        /// so that delegate must stay reachable for as long as native code may call it; this is why
        /// Start stores them in fields.
        /// </summary>
        [DllImport("DrateRo.dll", CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
        private static extern void setPenConnectEventHandler (IntPtr digitalPen, OnPenConnectEventHandler fun);
        [DllImport ("DrateRo.dll", CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
        private static extern void setPenDisonnectEventHandler (IntPtr digitalPen, OnPenDisconnectEventHandler fun);
        [DllImport("DrateRo.dll", CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
        private static extern void setPenUpEventHandler (IntPtr digitalPen, OnPenUpEventHandler fun);
        [DllImport("DrateRo.dll", CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
        private static extern void setPenDownEventHandler (IntPtr digitalPen, OnPenDownEventHandler fun);
        [DllImport("DrateRo.dll", CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
        private static extern void setPenCoordinateEventHandler (IntPtr digitalPen, OnPenCoordinateEventHandler fun);
        [DllImport("DrateRo.dll", CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
        private static extern void setPenErrorEventHandler (IntPtr digitalPen, OnPenErrorEventHandler fun);
        [DllImport("DrateRo.dll", CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
        private static extern void setPenBatteryWarningEventHandler (IntPtr digitalPen, OnPenBatteryWarningEventHandler fun);
        [DllImport("DrateRo.dll", CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
        private static extern void setPenInfoEventHandler (IntPtr digitalPen, OnPenInfoEventHandler fun);
        [DllImport("DrateRo.dll", CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
        private static extern void setPenNewPageEventHandler (IntPtr digitalPen, OnPenNewPageEventHandler fun);
        [DllImport("DrateRo.dll", CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
        private static extern void setPenBatteryCapacityEventHandler (IntPtr digitalPen, OnPenBatteryCapacityEventHandler fun);
        [DllImport("DrateRo.dll", CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
        private static extern void setPenMemoryFillLevelEventHandler (IntPtr digitalPen, OnPenMemoryFillLevelEventHandler fun);
        /// <summary>
        /// Because of CharSet.Ansi, strings here are marshalled as null-terminated ANSI text, and
        /// the bool goes out in the default 4-byte Win32 BOOL layout.
        /// </summary>
        [DllImport("DrateRo.dll", CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
        private static extern void setHoverMode (IntPtr digitalPen, bool mode, string serial);
        [DllImport("DrateRo.dll", CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
        private static extern void clearMemory (IntPtr digitalPen, string serial);
        [DllImport("DrateRo.dll", CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
        private static extern void getMemoryFillLevel (IntPtr digitalPen, string serial);
        [DllImport("DrateRo.dll", CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
        private static extern void getBatteryCapacity (IntPtr digitalPen, string serial);
        [DllImport("DrateRo.dll", CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.Ansi)]
        private static extern void getPenData (IntPtr digitalPen, string serial);

        // Notification Messages 
        public delegate void PenConnectEventHandler (ulong time, string penSerial, int penType);
        public delegate void PenDisconnectEventHandler (ulong time, string penSerial, int penType);
        public delegate void PenUpEventHandler (ulong time, string penSerial, int penType);
        public delegate void PenDownEventHandler (ulong time, string penSerial, int penType);
        public delegate void PenErrorEventHandler (ulong time, string penSerial, int penType);
        /// <summary>
        /// Public shape for coordinate samples: both serials are already strings, while cx, cy and
        /// force are passed on unchanged, with no scaling.
        /// </summary>
        public delegate void PenCoordinateEventHandler (ulong time, string penSerial, int penType, string pageSerial, int cx, int cy, byte force);
        public delegate void PenNewPageEventHandler (ulong time, string penSerial, int penType, string pageSerial);
        public delegate void PenBatteryWarningEventHandler (ulong time, string penSerial, int penType);
        /// <summary>
        /// pid and vid arrive as 16-bit unsigned values and are forwarded exactly as received.
        /// </summary>
        public delegate void PenInfoEventHandler (ulong time, string penSerial, int penType, string productName, string bluetoothAddr, string sw, string hw, UInt16 pid, UInt16 vid);
        public delegate void PenBatteryCapacityEventHandler (ulong time, string penSerial, int penType, byte capacity);
        public delegate void PenMemoryFillLevelEventHandler (ulong time, string penSerial, int penType, byte fillLevel);

        /// <summary>
        /// Subscribers run synchronously inside the native callback, on whichever thread the native
        /// library uses to make that call.
        /// </summary>
        public event PenDisconnectEventHandler PenDisconnect;
        public event PenConnectEventHandler PenConnected;
        public event PenUpEventHandler PenUp;
        public event PenDownEventHandler PenDown;
        public event PenErrorEventHandler PenError;
        public event PenCoordinateEventHandler PenCoordinate;
        public event PenNewPageEventHandler PenNewPage;
        public event PenBatteryWarningEventHandler PenBatteryWarning;
        public event PenInfoEventHandler PenInfo;
        public event PenBatteryCapacityEventHandler PenBatteryCapacity;
        public event PenMemoryFillLevelEventHandler PenMemoryFillLevel;

        /// <summary>
        /// In this native-facing signature penSerial is a raw pointer, so the ANSI text is copied
        /// into a managed string only when someone is listening.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl,CharSet=CharSet.Ansi)]
        private delegate void OnPenConnectEventHandler (ulong time, IntPtr penSerial, int penType);
        /// <summary>
        /// Skips PtrToStringAnsi entirely when PenConnected has no subscribers; a null pointer
        /// would give a null serial rather than an exception.
        /// </summary>
        private void OnPenConnectEvent (ulong time, IntPtr penSerial, int penType) {
            if (PenConnected != null) {
                string penSerialStr = Marshal.PtrToStringAnsi(penSerial);
                PenConnected(time, penSerialStr, penType);
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void OnPenDisconnectEventHandler (ulong time, IntPtr penSerial, int penType);
        private void OnPenDisconnectEvent (ulong time, IntPtr penSerial, int penType) {
            if (PenDisconnect != null) {
                string penSerialStr = Marshal.PtrToStringAnsi(penSerial);
                PenDisconnect(time, penSerialStr, penType);
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void OnPenUpEventHandler (ulong time, IntPtr penSerial, int penType);
        private void OnPenUpEvent (ulong time, IntPtr penSerial, int penType) {
            if (PenUp != null) {
                string penSerialStr = Marshal.PtrToStringAnsi(penSerial);
                PenUp(time, penSerialStr, penType);
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void OnPenDownEventHandler (ulong time, IntPtr penSerial, int penType);
        private void OnPenDownEvent (ulong time, IntPtr penSerial, int penType) {
            if (PenDown != null) {
                string penSerialStr = Marshal.PtrToStringAnsi(penSerial);
                PenDown(time, penSerialStr, penType);
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void OnPenErrorEventHandler (ulong time, IntPtr penSerial, int penType);
        private void OnPenErrorEvent (ulong time, IntPtr penSerial, int penType) {
            if (PenError != null) {
                string penSerialStr = Marshal.PtrToStringAnsi(penSerial);
                PenError(time, penSerialStr, penType);
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void OnPenCoordinateEventHandler (ulong time, IntPtr penSerial, int penType, IntPtr pageSerial, int cx, int cy, byte force);
        /// <summary>
        /// Converts both the pen and page serial pointers, then passes the numeric arguments
        /// through without any range checks.
        /// </summary>
        private void OnPenCoordinateEvent (ulong time, IntPtr penSerial, int penType, IntPtr pageSerial, int cx, int cy, byte force) {
            if (PenCoordinate != null) {
                string penSerialStr = Marshal.PtrToStringAnsi(penSerial);
                string pageSerialStr = Marshal.PtrToStringAnsi(pageSerial);
                PenCoordinate(time, penSerialStr, penType, pageSerialStr, cx, cy, force);
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void OnPenNewPageEventHandler (ulong time, IntPtr penSerial, int penType, IntPtr pageSerial);
        private void OnPenNewPageEvent (ulong time, IntPtr penSerial, int penType, IntPtr pageSerial) {
            if (PenNewPage != null) {
                string penSerialStr = Marshal.PtrToStringAnsi(penSerial);
                string pageSerialStr = Marshal.PtrToStringAnsi(pageSerial);
                PenNewPage(time, penSerialStr, penType, pageSerialStr);
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void OnPenBatteryWarningEventHandler (ulong time, IntPtr penSerial, int penType);
        private void OnPenBatteryWarningEvent (ulong time, IntPtr penSerial, int penType) {
            if (PenBatteryWarning != null) {
                string penSerialStr = Marshal.PtrToStringAnsi(penSerial);
                PenBatteryWarning(time, penSerialStr, penType);
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void OnPenInfoEventHandler (ulong time, IntPtr penSerial, int penType, IntPtr productName, IntPtr bluetoothAddr, IntPtr sw, IntPtr hw, UInt16 pid, UInt16 vid);
        /// <summary>
        /// Converts five pointers, each into its own string, before the single PenInfo invocation.
        /// </summary>
        private void OnPenInfoEvent (ulong time, IntPtr penSerial, int penType, IntPtr productName, IntPtr bluetoothAddr, IntPtr sw, IntPtr hw, UInt16 pid, UInt16 vid) {
            if (PenInfo != null) {
                string penSerialStr = Marshal.PtrToStringAnsi(penSerial);
                string productNameStr = Marshal.PtrToStringAnsi(productName);
                string bluetoothAddrStr = Marshal.PtrToStringAnsi(bluetoothAddr);
                string swStr = Marshal.PtrToStringAnsi(sw);
                string hwStr = Marshal.PtrToStringAnsi(hw);
                PenInfo(time, penSerialStr, penType, productNameStr, bluetoothAddrStr, swStr, hwStr, pid, vid);
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void OnPenBatteryCapacityEventHandler (ulong time, IntPtr penSerial, int penType, byte capacity);
        /// <summary>
        /// capacity is forwarded as the raw byte, so its range is whatever the native side sends.
        /// </summary>
        private void OnPenBatteryCapacityEvent (ulong time, IntPtr penSerial, int penType, byte capacity) {
            if (PenBatteryCapacity != null) {
                string penSerialStr = Marshal.PtrToStringAnsi(penSerial);
                PenBatteryCapacity(time, penSerialStr, penType, capacity);
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void OnPenMemoryFillLevelEventHandler (ulong time, IntPtr penSerial, int penType, byte fillLevel);
        /// <summary>
        /// fillLevel is passed on as received, in the same way as the battery capacity byte.
        /// </summary>
        private void OnPenMemoryFillLevelEvent (ulong time, IntPtr penSerial, int penType, byte fillLevel) {
            if (PenMemoryFillLevel != null) {
                string penSerialStr = Marshal.PtrToStringAnsi(penSerial);
                PenMemoryFillLevel(time, penSerialStr, penType, fillLevel);
            }
        }


        /// <summary>
        /// Passes the stored handle and the serial straight through with no checks, so a call made
        /// before Start still reaches the native side with the handle the constructor obtained.
        /// </summary>
        public void SetPenHoverMode (bool bHover, string penSerial) {
            setHoverMode(digitalPenHIDPtr, bHover, penSerial);
        }

        public void ClearMemory (string penSerial) {
            clearMemory(digitalPenHIDPtr, penSerial);
        }

        /// <summary>
        /// Returns nothing; a value can only come back through PenBatteryCapacity if the native
        /// side reports one.
        /// </summary>
        public void GetBatteryCapacity (string penSerial) {
            getBatteryCapacity(digitalPenHIDPtr, penSerial);
        }

        /// <summary>
        /// Like GetBatteryCapacity, any result can only arrive through the PenMemoryFillLevel
        /// event.
        /// </summary>
        public void GetMemoryFillLevel (string penSerial) {
            getMemoryFillLevel(digitalPenHIDPtr, penSerial);
        }

        // EventHandler cover dll method
        private OnPenConnectEventHandler _penConnectEventHandler;
        /// <summary>
        /// Holding the delegates here keeps them alive for as long as this object lives, and native
        /// callbacks need that because the runtime does not track the function pointers made from
        /// them.
        /// </summary>
        private OnPenDisconnectEventHandler _penDisconnectEventHandler;
        private OnPenUpEventHandler _penUpEventHandler;
        private OnPenDownEventHandler _penDownEventHandler;
        private OnPenErrorEventHandler _penErrorEventHandler;
        private OnPenCoordinateEventHandler _penCoordinateEventHandler;
        private OnPenNewPageEventHandler _penNewPageEventHandler;
        private OnPenBatteryWarningEventHandler _penBatteryWarningEventHandler;
        private OnPenInfoEventHandler _penInfoEventHandler;
        private OnPenBatteryCapacityEventHandler _penBatteryCapacityEventHandler;
        private OnPenMemoryFillLevelEventHandler _penMemoryFillLevelEventHandler;

        /// <summary>
        /// Registers each non-null callback delegate with the native object; Start assigns all
        /// eleven fields just before calling this, so on that path every handler is registered.
        /// </summary>
        private void setDpHandlers () {
            if (_penConnectEventHandler != null) {
                setPenConnectEventHandler(digitalPenHIDPtr, _penConnectEventHandler);
            }
            if (_penDisconnectEventHandler != null) {
                setPenDisonnectEventHandler(digitalPenHIDPtr, _penDisconnectEventHandler);
            }
            if (_penUpEventHandler != null) {
                setPenUpEventHandler(digitalPenHIDPtr, _penUpEventHandler);
            }
            if (_penDownEventHandler != null) {
                setPenDownEventHandler(digitalPenHIDPtr, _penDownEventHandler);
            }
            if (_penCoordinateEventHandler != null) {
                setPenCoordinateEventHandler(digitalPenHIDPtr, _penCoordinateEventHandler);
            }
            if (_penErrorEventHandler != null) {
                setPenErrorEventHandler(digitalPenHIDPtr, _penErrorEventHandler);
            }
            if (_penBatteryWarningEventHandler != null) {
                setPenBatteryWarningEventHandler(digitalPenHIDPtr, _penBatteryWarningEventHandler);
            }
            if (_penInfoEventHandler != null) {
                setPenInfoEventHandler(digitalPenHIDPtr, _penInfoEventHandler);
            }
            if (_penNewPageEventHandler != null) {
                setPenNewPageEventHandler(digitalPenHIDPtr, _penNewPageEventHandler);
            }
            if (_penBatteryCapacityEventHandler != null) {
                setPenBatteryCapacityEventHandler(digitalPenHIDPtr, _penBatteryCapacityEventHandler);
            }
            if (_penMemoryFillLevelEventHandler != null) {
                setPenMemoryFillLevelEventHandler(digitalPenHIDPtr, _penMemoryFillLevelEventHandler);
            }
        }

        /// <summary>
        /// Stops the pen unless Stop set unLoad, then releases the native object. Because unLoad
        /// starts false, stopPen also runs here when Start was never called, or when Start failed
        /// with no earlier Stop.
        /// </summary>
        ~DigitalPenHID () {
            if (!unLoad) {
                stopPen(digitalPenHIDPtr);
            }
            destoryDigitalPenHID(ref digitalPenHIDPtr);
        }


        /// <summary>
        /// unLoad becomes true after Stop and goes back to false only after a successful Start.
        /// </summary>
        bool unLoad = false;
        /// <summary>
        /// Copy of the license, kept for the object's lifetime after it has been passed to the
        /// native factory.
        /// </summary>
        byte[] licenseBytes;
        IntPtr digitalPenHIDPtr;
        /// <summary>
        /// Private, so instances come only from GetInstance. Each sbyte is reinterpreted as a byte
        /// in the default unchecked context (for example -1 becomes 255 and 127 stays 127) before
        /// the whole array and its length go to the native factory.
        /// </summary>
        private DigitalPenHID (sbyte[] licBytes) {
            licenseBytes = new byte[licBytes.Length];
            for (int i = 0; i < licBytes.Length; ++i) {
                this.licenseBytes[i] = (byte)(licBytes[i]);
            }
            digitalPenHIDPtr = getDigitalPenHIDInstance(this.licenseBytes, licenseBytes.Length);
        }
        /// <summary>
        /// The single shared instance for the process; once it is set, nothing here resets it.
        /// </summary>
        static DigitalPenHID instance;

        /// <summary>
        /// Returns null without creating anything when lic is null or empty and no instance exists
        /// yet. After the first creation the argument is ignored, so a later call with a different
        /// or even null license returns the existing object.
        /// </summary>
        public static DigitalPenHID GetInstance (sbyte[] lic) {
            if (instance == null) {
                if (lic == null || lic.Length == 0) {
                    return null;
                }
                instance = new DigitalPenHID(lic);
                return instance;
            } else {
                return instance;
            }
        }

        /// <summary>
        /// Turns hover mode off for that pen first and then sends the data request, so the two
        /// native calls always go out in that order.
        /// </summary>
        public void GetPenData (string penserial) {
            this.SetPenHoverMode(false, penserial);
            getPenData(digitalPenHIDPtr, penserial);
        }

        /// <summary>
        /// Builds new delegates over the instance methods on every call and registers them, so the
        /// handlers are in place before startPen runs.
        /// </summary>
        public ERROR_CODE Start () {
            _penConnectEventHandler = new OnPenConnectEventHandler(OnPenConnectEvent);
            _penDisconnectEventHandler =new OnPenDisconnectEventHandler(OnPenDisconnectEvent);
            _penUpEventHandler = new OnPenUpEventHandler(OnPenUpEvent);
            _penDownEventHandler = new OnPenDownEventHandler(OnPenDownEvent);
            _penCoordinateEventHandler = new OnPenCoordinateEventHandler(OnPenCoordinateEvent);
            _penErrorEventHandler = new OnPenErrorEventHandler(OnPenErrorEvent);
            _penBatteryWarningEventHandler = new OnPenBatteryWarningEventHandler(OnPenBatteryWarningEvent);
            _penInfoEventHandler = new OnPenInfoEventHandler(OnPenInfoEvent);
            _penNewPageEventHandler = new OnPenNewPageEventHandler(OnPenNewPageEvent);
            _penBatteryCapacityEventHandler = new OnPenBatteryCapacityEventHandler(OnPenBatteryCapacityEvent);
            _penMemoryFillLevelEventHandler = new OnPenMemoryFillLevelEventHandler(OnPenMemoryFillLevelEvent);

            // Register cs Event Handler to cpp method
            setDpHandlers();

            // The native int is cast without validation, so a value outside the listed codes still
            // becomes an ERROR_CODE. A non-OK result leaves unLoad as it was.
            ERROR_CODE ret = (ERROR_CODE)startPen(digitalPenHIDPtr);
            if (ERROR_CODE.ERROR_OK == ret) {
                unLoad = false;
            }
            return ret;
        }

        /// <summary>
        /// Setting unLoad keeps the finalizer from calling stopPen a second time; the delegates
        /// stay registered and referenced.
        /// </summary>
        public void Stop () {
            stopPen(digitalPenHIDPtr);
            unLoad = true;
        }
    }
}
