/*
 * Pairs a LocalToast with its ToastDelivery, a Why text and an At timestamp.
 */
namespace Taltedex.Core.Notifications;

/// <summary>
/// Record equality compares all four members, so two entries are equal only when every field
/// matches.
/// </summary>
public sealed record ToastRecord(LocalToast Toast, ToastDelivery Delivery, string Why, DateTimeOffset At);
