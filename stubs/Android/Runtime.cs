// Stand-in for Android's Android.Runtime.JniHandleOwnership (Mono.Android): there are no Java handles here.
namespace Android.Runtime;

public enum JniHandleOwnership
{
    DoNotTransfer = 0,
    TransferLocalRef = 1,
    TransferGlobalRef = 2,
}
