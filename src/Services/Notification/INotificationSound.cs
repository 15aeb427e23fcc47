/*
 * Contract for the new-order alert sound: volume, single play, looping and stop.
 */
namespace welretec.Services.Notification;

/// <summary>신규 주문 알림음.</summary>
public interface INotificationSound : IDisposable
{
    float Volume { get; set; }
    void PlayOnce();
    void StartRepeating();
    void Stop();
}
