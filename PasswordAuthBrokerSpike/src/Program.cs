/*
 * Asks Windows Hello, through the WinRT UserConsentVerifier class, to confirm the user before the
 * program exits with 0. `Main` first activates the class factory by calling combase directly, with
 * no projection library. It then starts an availability check and drains it through
 * `WaitForResults`. Only when that reports 0 does it start a verification owned by the console
 * window and drain that operation the same way. Every returned HRESULT goes through
 * `Marshal.ThrowExceptionForHR`, so any failed call ends the program with an exception instead of
 * an exit code.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace PasswordAuthBrokerSpike;

internal static class Program
{
    /// <summary>
    /// Runtime class name passed to RoGetActivationFactory; its length in UTF-16 units becomes the
    /// HSTRING length.
    /// </summary>
    private const string VerifierClassId = "Windows.Security.Credentials.UI.UserConsentVerifier";

    /// <summary>
    /// Checks that a verification device is available, then asks Windows Hello to verify the user
    /// for the console window. Exits 0 only when the user is verified.
    /// </summary>
    private static int Main(string[] args)
    {
        // The first command-line argument, when present, replaces the prompt text shown in the
        // dialog.
        var message = args.Length > 0 ? args[0] : "Verify your identity to continue.";
        // One factory object serves both calls below, cast first to the statics interface and then
        // to the window interop interface.
        var factory = ActivateFactory(VerifierClassId);

        // Availability values: 0 Available, 1 DeviceNotPresent, 2 NotConfiguredForUser,
        // 3 DisabledByPolicy, 4 DeviceBusy.
        Marshal.ThrowExceptionForHR(
            ((IUserConsentVerifierStatics)factory).CheckAvailabilityAsync(out var availabilityOperation));
        var availability = WaitForResults(availabilityOperation);
        Console.WriteLine("Availability: " + availability);
        // Any status other than Available exits with 1 before a prompt is shown; for example, 1
        // (no device) prints "Availability: 1" and returns 1.
        if (availability != 0) return 1;

        // The interop call creates the operation through this interface ID, so `WaitForResults`
        // can cast the returned pointer to the same interface.
        var operationId = typeof(IUserConsentVerifierOperation).GUID;
        Marshal.ThrowExceptionForHR(
            ((IUserConsentVerifierInterop)factory).RequestVerificationForWindowAsync(
                GetConsoleWindow(), message, ref operationId, out var verificationOperation));
        // Verification values: 0 Verified, anything else is a refusal or a failure.
        var verification = WaitForResults(verificationOperation);
        Console.WriteLine("Verification: " + verification);
        // Only result 0 maps to exit code 0; every other verification result gives 1.
        return verification == 0 ? 0 : 1;
    }

    /// <summary>
    /// Wraps the class name in an HSTRING, requests the factory as IInspectable, and returns it as
    /// a runtime-callable wrapper. The wrapper takes its own reference, so the raw pointer is
    /// released right away; the HSTRING is deleted in the outer finally whether or not activation
    /// succeeded.
    /// </summary>
    private static object ActivateFactory(string classId)
    {
        Marshal.ThrowExceptionForHR(WindowsCreateString(classId, classId.Length, out var classIdString));
        try
        {
            var inspectableId = typeof(IInspectable).GUID;
            Marshal.ThrowExceptionForHR(RoGetActivationFactory(classIdString, ref inspectableId, out var factory));
            try
            {
                return Marshal.GetObjectForIUnknown(factory);
            }
            finally
            {
                Marshal.Release(factory);
            }
        }
        finally
        {
            Marshal.ThrowExceptionForHR(WindowsDeleteString(classIdString));
        }
    }

    /// <summary>
    /// Takes over the caller's reference to the operation, waits until it leaves Started, reads
    /// its result and closes it.
    /// </summary>
    private static int WaitForResults(nint operationPointer)
    {
        // The wrapper adds its own reference, so the one handed over through the out parameter is
        // released at once to leave exactly one owner.
        var operation = Marshal.GetObjectForIUnknown(operationPointer);
        Marshal.Release(operationPointer);
        try
        {
            var info = (IAsyncInfo)operation;
            AsyncStatus status;
            // Polls every 50 ms with no upper bound; only a status other than Started ends the
            // loop.
            while (true)
            {
                Marshal.ThrowExceptionForHR(info.GetStatus(out status));
                if (status != AsyncStatus.Started) break;
                Thread.Sleep(50);
            }
            // On Error the operation's stored HRESULT is rethrown, so GetResults is never reached
            // for a failed operation.
            if (status == AsyncStatus.Error)
            {
                Marshal.ThrowExceptionForHR(info.GetErrorCode(out var errorCode));
                Marshal.ThrowExceptionForHR(errorCode);
            }
            Marshal.ThrowExceptionForHR(((IUserConsentVerifierOperation)operation).GetResults(out var value));
            // Close runs only after the result is read; on any exception the finally still
            // releases the wrapper.
            Marshal.ThrowExceptionForHR(info.Close());
            return value;
        }
        finally
        {
            Marshal.ReleaseComObject(operation);
        }
    }

    /// <summary>
    /// Unicode marshalling passes the string as UTF-16, which matches the character count given as
    /// `length`.
    /// </summary>
    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(string sourceString, int length, out nint hstring);

    [DllImport("combase.dll")]
    private static extern int WindowsDeleteString(nint hstring);

    [DllImport("combase.dll")]
    private static extern int RoGetActivationFactory(nint activatableClassId, ref Guid iid, out nint factory);

    /// <summary>
    /// The console's window handle becomes the owner of the verification dialog.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern nint GetConsoleWindow();
}
