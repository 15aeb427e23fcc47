namespace welretec.Services.Printer;

// 시리얼 포트(COM) 선점 안내 문구 상수.
public static class SerialPortBusyGuide
{
    // 마법사 안내 전문.
    public const string WizardGuide =
        "1. 기존 POS, 카드단말, 주방 모니터 프로그램을 모두 종료한 뒤 [다시 시도]를 눌러주세요\n" +
        "2. 다른 프로그램과 이 프린터를 함께 써야 하면 Windows [프린터 추가]로 제조사 드라이버를 설치한 뒤, [이전]에서 프린터 이름으로 선택해주세요";

    // 토스트/상태 라벨용 표제.
    public static string Headline(string portName) => portName + " 포트를 다른 프로그램이 사용 중이에요";

    // 토스트 1줄 안내.
    public static string ToastMessage(int slotIndex, string portName) =>
        "프린터 " + (slotIndex + 1) + ": " + Headline(portName) +
        ". 기존 POS·카드단말·주방 프로그램을 종료한 뒤 다시 테스트해주세요.";
}
