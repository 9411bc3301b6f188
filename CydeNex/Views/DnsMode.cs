namespace CydeNex;

/// <summary>سرور DNS انتخاب‌شده در MainWindow؛ پیش‌فرض سرور ۱.</summary>
public enum DnsMode
{
    /// <summary>
    /// The first member, so default(DnsMode) is Server1.
    /// </summary>
    Server1,
    Server2,
    Both,
    Custom
}
