namespace welretec.Services.Printer;

// 블루투스 프린터 연결 안내 문구.
public static class BluetoothPrinterGuide
{
    // 링크 실패(포트 열기 실패) 표제.
    public static string LinkDownHeadline(string portName) => portName + " 블루투스 프린터와 연결되지 않았어요";
}
