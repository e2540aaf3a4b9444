/*
 * Declares raw COM views of WinRT objects: a consent-verifier factory, a window-bound interop
 * entry point, the asynchronous operation it hands back, and that operation's status interface.
 * Each interface is declared as IUnknown-based and restates the three IInspectable methods first,
 * so later methods land in the right vtable slots. PreserveSig makes every method return its
 * HRESULT as an int instead of throwing. Operations come back as raw nint pointers that the caller
 * casts or queries to IUserConsentVerifierOperation and IAsyncInfo.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PasswordAuthBrokerSpike;

/// <summary>
/// IAsyncInfo.GetStatus writes these numbers straight into the enum, so each value must stay
/// exactly as written.
/// </summary>
public enum AsyncStatus
{
    Started = 0,
    Completed = 1,
    Canceled = 2,
    Error = 3,
}

/// <summary>
/// Slot order matters more than names here: inserting, removing or reordering a method shifts every
/// later call onto the wrong native function.
/// </summary>
[ComImport]
[Guid("00000036-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAsyncInfo
{
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetIids(out uint iidCount, out nint iids);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetRuntimeClassName(out nint className);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetTrustLevel(out int trustLevel);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetId(out uint id);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetStatus(out AsyncStatus status);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetErrorCode(out int errorCode);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Cancel();

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Close();
}

[ComImport]
[Guid("AF86E2E0-B12D-4C6A-9C5A-D7AA65101E90")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IInspectable
{
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetIids(out uint iidCount, out nint iids);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetRuntimeClassName(out nint className);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetTrustLevel(out int trustLevel);
}

/// <summary>
/// CheckAvailabilityAsync and RequestVerificationAsync sit right after the restated IInspectable
/// methods, so their declaration order must match the native interface.
/// </summary>
[ComImport]
[Guid("AF4F3F91-564C-4DDC-B8B5-973447627C65")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUserConsentVerifierStatics
{
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetIids(out uint iidCount, out nint iids);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetRuntimeClassName(out nint className);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetTrustLevel(out int trustLevel);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int CheckAvailabilityAsync(out nint operation);

    /// <summary>
    /// The message is marshalled as an HSTRING, so the runtime creates and frees the native string
    /// around the call.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int RequestVerificationAsync(
        [MarshalAs(UnmanagedType.HString)] string message,
        out nint operation);
}

[ComImport]
[Guid("39E050C3-4E74-441A-8DC0-B81104DF949C")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUserConsentVerifierInterop
{
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetIids(out uint iidCount, out nint iids);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetRuntimeClassName(out nint className);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetTrustLevel(out int trustLevel);

    /// <summary>
    /// appWindow is a raw window handle, and riid selects which interface the returned operation
    /// pointer implements.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int RequestVerificationForWindowAsync(
        nint appWindow,
        [MarshalAs(UnmanagedType.HString)] string message,
        ref Guid riid,
        out nint operation);
}

[ComImport]
[Guid("7A900AF8-B975-45F7-8C93-3AE17DF5C5D0")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUserConsentVerifierOperation
{
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetIids(out uint iidCount, out nint iids);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetRuntimeClassName(out nint className);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetTrustLevel(out int trustLevel);

    /// <summary>
    /// The handler is passed as a raw interface pointer, so the caller must build its native object
    /// and keep it alive.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int SetCompleted(nint handler);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetCompleted(out nint handler);

    /// <summary>
    /// GetResults follows the Completed handler accessors in the vtable; the status slots belong to
    /// IAsyncInfo, a separate interface of the operation. It should only be read once
    /// IAsyncInfo.GetStatus reports Completed.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetResults(out int value);
}
