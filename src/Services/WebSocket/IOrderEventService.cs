using welretec.Models;

namespace welretec.Services.WebSocket;

/// <summary>실시간 주문 이벤트. 소켓이 끊긴 동안에는 폴링 폴백이 같은 이벤트를 합성해 올린다.</summary>
public interface IOrderEventService
{
    event EventHandler<SocketEvent>? NewOrder;
    event EventHandler<SocketEvent>? OrderStatusChange;
    event EventHandler<SocketEvent>? OperationStatusChange;
    event EventHandler? Connected;
    event EventHandler? OngoingOrdersChanged;

    bool IsConnected { get; }

    /// <summary>폴링 폴백이 켜고 끈다.</summary>
    bool FallbackPollingActive { get; set; }
}
