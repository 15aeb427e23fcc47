namespace welretec.Services.Printer;

/// <summary>네트워크 프린터 연결 실패 시 보여 줄 쉬운 안내 문구 모음(UI 에서 분리해 단위 테스트 가능).</summary>
public static class NetworkPrinterGuide
{
    /// <summary>프린터의 IP 주소를 확인하는 방법(자체 테스트 용지) 안내.</summary>
    public const string SelfTestHowTo =
        "▶ 프린터 자체 테스트 용지 뽑는 법\n" +
        "프린터 전원을 끈 다음, 용지 나오는 버튼(FEED)을 누른 채로 전원을 켜주세요. " +
        "2~3초 뒤 손을 떼면 프린터 정보가 적힌 용지가 나와요. " +
        "'IP Address' 줄에 적힌 값이 프린터의 IP 예요.";

    /// <summary>프린터를 찾지 못했을 때의 공통 점검 안내.</summary>
    public const string WizardGuide =
        "프린터가 꺼져 있거나, 입력한 IP 가 프린터의 IP 와 다르거나, " +
        "이 컴퓨터와 프린터가 같은 공유기에 있지 않을 가능성이 높아요.\n\n" +
        "▶ 이렇게 확인해보세요\n" +
        "1. 프린터 전원이 켜져 있고 랜선이 꽂혀 있는지 확인해주세요\n" +
        "2. 프린터 자체 테스트 용지에 적힌 IP 주소가 지금 입력한 값과 같은지 확인해주세요\n" +
        "3. 이 컴퓨터와 프린터가 같은 공유기(허브)에 연결돼 있어야 해요\n\n" +
        SelfTestHowTo;

    /// <summary>
    /// 프린터까지는 닿았지만 프린터가 인쇄 작업(LPD/IPP)을 받지 않은 거절(<see cref="PrinterJobRejectedException"/>) 전용 안내.
    /// 큐 이름·경로를 확인하라는 안내로 좁힌다.
    /// </summary>
    public const string ProtocolRejectedGuide =
        "프린터와 통신은 됐지만 프린터가 작업을 거절했어요. " +
        "큐 이름이나 경로가 프린터 설정과 다를 때 이렇게 돼요.\n\n" +
        "▶ 이렇게 확인해보세요\n" +
        "1. 프린터 자체 테스트 용지나 웹 설정 페이지에서 LPD 큐 이름(예: lp, raw, PASSTHRU) 또는 IPP 경로를 확인해주세요\n" +
        "2. [이전]으로 돌아가 'lpd://프린터IP/큐이름' 또는 'ipp://프린터IP/경로' 형식으로 직접 입력해주세요\n" +
        "3. 다른 POS 프로그램에서 잘 나오는 프린터라면, 그 프로그램의 프린터 설정에 적힌 큐 이름을 그대로 써주세요\n" +
        "4. 그래도 안 되면 프린터 전원을 껐다 켠 뒤 [다시 시도]를 눌러주세요";

    /// <summary>
    /// 프린터까지는 닿았지만 일정 시간 데이터를 받지 않는(<see cref="PrinterWriteStallException"/>) 경우 전용 안내.
    /// 용지 걸림·덮개 열림(빨간 불) 또는 다른 프로그램의 점유가 흔한 원인이다.
    /// </summary>
    public const string WriteStallGuide =
        "연결은 됐지만 프린터가 데이터를 받지 않고 있어요. 용지가 떨어졌거나 " +
        "덮개가 열려 있을 때, 또는 다른 프로그램이 프린터를 붙잡고 있을 때 이렇게 돼요.\n\n" +
        "▶ 이렇게 확인해보세요\n" +
        "1. 프린터 앞면에 빨간 불이 켜져 있다면 용지를 다시 넣고 덮개를 꼭 닫아주세요\n" +
        "2. 다른 POS 프로그램이 이 프린터로 출력 중이면 끝난 뒤 [다시 시도]를 눌러주세요\n" +
        "3. 그래도 안 되면 프린터 전원을 껐다 켠 뒤 다시 시도해주세요";

    /// <summary>
    /// 프린터 랜선은 꽂혀 있고 전원·덮개도 정상이라 '붙기는 붙지만' 영수증이 나오지 않는 경우(프린터가 TCP
    /// 연결에는 응답하지만 받은 데이터를 인쇄로 내보내지 않을 때) 전용 안내.
    /// </summary>
    public const string NoOutputGuide =
        "입력한 IP 가 영수증 프린터가 연결된 네트워크 IP 가 아니거나, " +
        "프린터가 지금 인쇄할 수 없는 상태일 가능성이 높아요.\n\n" +
        "▶ 이렇게 확인해보세요\n" +
        "1. 프린터 앞면에 빨간 불이 켜져 있다면 용지를 다시 넣고 덮개를 꼭 닫아주세요\n" +
        "2. 프린터 자체 테스트 용지에 적힌 IP 주소가 지금 입력한 값과 같은지 확인해주세요. " +
        "다르면 [이전]에서 용지의 IP 로 다시 입력해주세요\n" +
        "3. 다른 POS 프로그램에서 잘 나오는 프린터라면, 그 프로그램에 설정된 프린터 IP 와 같은지 확인해주세요\n\n" +
        SelfTestHowTo;

    /// <summary>
    /// 프린터가 확인되고도 영수증이 나오지 않는(자가 테스트 인쇄 등) 경우의 안내 제목.
    /// 이때 "프린터를 찾을 수 없어요" 라고 표시하면 이미 연결된 프린터가 끊긴 것처럼 혼동된다.
    /// "지정한 주소에 연결할 수 없었다" 가 아니라 "연결은 됐지만 출력이 안 됐다" 는 사실에 맞춘다.
    /// </summary>
    public const string NoOutputHeadline = "영수증이 나오지 않았나요?";

    /// <summary>수동 입력 주소가 IPv4 형식이 아닐 때의 안내 문구.</summary>
    public const string ManualAddressInvalid =
        "IP 주소 형식이 아니에요. 예: 192.168.0.100";

    /// <summary>연결 실패 제목(예: <c>"192.168.0.100 프린터에 연결할 수 없어요"</c>).</summary>
    public static string Headline(string address) => $"{address} 프린터에 연결할 수 없어요";

    /// <summary>
    /// 입력한 IP 와 <paramref name="localAddresses"/> 로 원인을 짐작해 안내 문구를 만든다.
    /// <paramref name="localAddresses"/> 는 이 컴퓨터의 IPv4 주소와 서브넷 마스크 목록이다(테스트에서 주입).
    /// IP 를 해석할 수 없으면 원인 미상(<see cref="ConnectFailureKind.Unknown"/>)으로 점검 안내를 돌려준다.
    /// </summary>
    public static ConnectFailureGuide DiagnoseConnectFailure(
        string address,
        IEnumerable<(System.Net.IPAddress Address, System.Net.IPAddress Mask)> localAddresses)
    {
        // The headline shows the address exactly as the user typed it, not the normalized host.
        // Only the guide text uses normalized.Host.
        string headline = Headline(address);

        // NetworkPrinterAddress 는 URL 전체, 'host:port' 를 받으므로 주소 표현을 정규화해 host 를 꺼낸다.
        if (!NetworkPrinterAddress.TryParse(address, out var normalized) ||
            !System.Net.IPAddress.TryParse(normalized.Host, out var printerIp) ||
            printerIp.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            // Unparseable input, a host name, and an IPv6 address all land here. None of them can
            // be compared against local subnets, so the general checklist is returned.
            return new ConnectFailureGuide(ConnectFailureKind.Unknown, headline, WizardGuide);
        }

        // 진단용 로컬 주소: IPv4 이면서 루프백이 아닌 것. 링크 로컬(169.254.x.x)은 공유기에 없을 때만 잡히므로 뺀다.
        var locals = localAddresses
            .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            .Where(a => !System.Net.IPAddress.IsLoopback(a.Address))
            .Where(a => { var bytes = a.Address.GetAddressBytes(); return bytes[0] != 169 || bytes[1] != 254; })
            .ToList();

        // A machine with only loopback or link-local addresses ends up here, as do machines with
        // no IPv4 addresses at all.
        if (locals.Count == 0)
        {
            return new ConnectFailureGuide(ConnectFailureKind.NoLocalNetwork, headline,
                "이 컴퓨터가 네트워크에 연결돼 있지 않아요. " +
                "프린터보다 먼저 이 컴퓨터의 연결을 확인해주세요.\n\n" +
                "▶ 이렇게 해보세요\n" +
                "1. 컴퓨터 뒷면 랜선이 공유기(허브)에 꽂혀 있는지, 랜 포트에 불이 들어오는지 확인해주세요\n" +
                "2. 와이파이를 쓴다면 연결돼 있는지 확인해주세요\n" +
                "3. 연결한 뒤 [다시 시도]를 눌러주세요");
        }

        // This only runs once locals is known to be non-empty. An empty list would otherwise end
        // up as DifferentSubnet with an empty address list in the message.
        var sameSubnet = locals.Where(a => IsSameSubnet(printerIp, a.Address, a.Mask)).ToList();
        if (sameSubnet.Count == 0)
        {
            // Distinct keeps several adapters on the same network (for example, wired and Wi-Fi)
            // from repeating the same label.
            string localList = string.Join(", ", locals.Select(a => SubnetLabel(a.Address, a.Mask)).Distinct());
            return new ConnectFailureGuide(ConnectFailureKind.DifferentSubnet, headline,
                $"이 컴퓨터({localList})와 프린터({normalized.Host})가 서로 다른 네트워크에 있어요. " +
                "같은 공유기에 연결돼 있어야 통신할 수 있어요.\n\n" +
                "▶ 이렇게 해보세요\n" +
                "1. 프린터 랜선이 이 컴퓨터가 쓰는 공유기(허브)에 꽂혀 있는지 확인해주세요\n" +
                "2. 프린터 랜선이 컴퓨터 뒷면에 직접 꽂혀 있다면, 공유기로 옮기는 것이 가장 간단해요\n" +
                "3. 프린터 자체 테스트 용지에 적힌 IP 주소가 지금 입력한 값과 같은지 확인해주세요\n" +
                "4. 다른 POS 프로그램에서 잘 나오는 프린터라면, 그 프로그램에 설정된 프린터 IP 를 그대로 입력해주세요\n\n" +
                SelfTestHowTo);
        }

        // When more than one local address matches, the first one in the list given by the caller
        // is named in the message.
        var same = sameSubnet[0];
        return new ConnectFailureGuide(ConnectFailureKind.SameSubnetNoResponse, headline,
            $"이 컴퓨터({same.Address})와 같은 네트워크에 있는데 프린터가 응답하지 않아요. " +
            $"프린터가 꺼져 있거나, 입력한 IP 가 프린터의 IP 와 다를 가능성이 높아요.\n\n" +
            "▶ 이렇게 확인해보세요\n" +
            "1. 프린터 전원이 켜져 있는지, 뒷면 랜 포트에 불이 깜빡이는지 확인해주세요\n" +
            "2. 프린터 자체 테스트 용지에 적힌 IP 주소가 지금 입력한 값과 같은지 확인해주세요\n" +
            "3. 용지의 Interface 항목에 ETHERNET 이 없다면 랜 프린터가 아니에요. USB 선으로 연결하고 제조사 드라이버를 설치해주세요\n" +
            $"4. 9100 이 아닌 포트를 쓰는 프린터라면 '{normalized.Host}:포트번호' 로, " +
            $"LPD 방식이면 'lpd://{normalized.Host}', IPP 방식이면 'ipp://{normalized.Host}' 로 입력해주세요\n\n" +
            NetworkPrinterGuide.SelfTestHowTo);
    }

    /// <summary>프린터는 응답했지만 프린터가 인쇄 작업을 거절(<see cref="PrinterJobRejectedException"/>)한 경우 판별.</summary>
    public static bool IsProtocolRejected(string? error)
        => error is not null && (
            error.Contains("LPD server rejected", StringComparison.Ordinal) ||
            error.Contains("IPP Print-Job rejected", StringComparison.Ordinal) ||
            error.Contains("IPP server returned HTTP", StringComparison.Ordinal) ||
            error.Contains("IPP request to", StringComparison.Ordinal) ||
            error.Contains("LPD server closed the connection", StringComparison.Ordinal));

    /// <summary>거절(<see cref="PrinterJobRejectedException"/>) 경우의 안내 제목.</summary>
    public static string ProtocolRejectedHeadline(string address) => $"{address} 프린터가 인쇄 작업을 받지 않았어요";

    /// <summary>거절 경우의 토스트 한 줄(프린터 번호와 주소를 포함).</summary>
    public static string ProtocolRejectedToast(int slotIndex, string address)
        => $"프린터 {slotIndex + 1}: {ProtocolRejectedHeadline(address)}. 큐 이름이나 경로를 확인해주세요(예: lpd://IP/큐이름).";

    /// <summary>일정 시간 데이터를 받지 않는 경우(<see cref="PrinterWriteStallException"/>) 판별.</summary>
    public static bool IsWriteStall(string? error)
        => error is not null && error.Contains("did not accept data", StringComparison.Ordinal);

    /// <summary>데이터를 받지 않는 경우의 안내 제목.</summary>
    public static string WriteStallHeadline(string address) => $"{address} 프린터가 데이터를 받지 않아요";

    /// <summary>데이터를 받지 않는 경우의 토스트 한 줄(용지·덮개 점검 안내).</summary>
    public static string WriteStallToast(int slotIndex, string address)
        => $"프린터 {slotIndex + 1}: {WriteStallHeadline(address)}. 용지·덮개를 확인하고 다시 시도해주세요.";

    /// <summary>
    /// 토스트 한 줄용(프린터 슬롯에서 출력이 실패했을 때). 다이얼로그의 전체 안내 대신 한 상황당 한 줄만 보내기로
    /// 한 정책에 맞춘다. 로컬 네트워크 정보까지 넘겨 받은 경우 같은 원인 분석을 거쳐 원인에 맞는 한 줄로 답한다.
    /// </summary>
    public static string ToastMessage(int slotIndex, string address)
        => $"프린터 {slotIndex + 1}: {Headline(address)}. 전원·랜선과 프린터 IP 주소를 확인해주세요.";

    /// <summary>
    /// This overload runs the same diagnosis as the full dialog, so the toast and the dialog never
    /// disagree about the cause.
    /// </summary>
    public static string ToastMessage(int slotIndex, string address,
        IEnumerable<(System.Net.IPAddress Address, System.Net.IPAddress Mask)> localAddresses)
    {
        var guide = DiagnoseConnectFailure(address, localAddresses);
        // SameSubnetNoResponse and Unknown fall through to the generic one-line toast. Only the
        // two causes that point at this computer's own network get a more specific line.
        return guide.Kind switch
        {
            ConnectFailureKind.NoLocalNetwork =>
                $"프린터 {slotIndex + 1}: {guide.Headline}. 이 컴퓨터가 네트워크에 연결돼 있지 않아요. 랜선·와이파이를 확인해주세요.",
            ConnectFailureKind.DifferentSubnet =>
                $"프린터 {slotIndex + 1}: {guide.Headline}. 프린터가 이 컴퓨터와 다른 네트워크에 있어요. 랜선을 같은 공유기에 꽂아주세요.",
            _ => ToastMessage(slotIndex, address)
        };
    }

    /// <summary>
    /// 가상 포트용 안내 제목. "지정한 주소에 연결할 수 없었다"는 표현은 어댑터가 이를 데이터를 보냈음에도
    /// 영수증이 나오지 않은 경우와 구분할 수 있을 때만 쓴다. 가상 포트는 그 구분이 되지 않으니
    /// "영수증이 나오지 않았나요?"로 답한다.
    /// </summary>
    public static string VirtualPortHeadline(string portName) => NoOutputHeadline;

    /// <summary>가상 포트(데이터가 프린터 밖으로 나가지 않음)용 안내 문구.</summary>
    public static string VirtualPortNoOutputGuide(string portName) =>
        $"{portName}은(는) 실제 프린터가 아니라, 컴퓨터 안에서 다른 프로그램에 데이터를 넘겨주는 '가상 포트'예요. " +
        "그 프로그램이 프린터로 전달하지 않으면 영수증이 나오지 않아요. 통신 속도를 바꿔도 달라지지 않아요.\n\n" +
        "▶ 이렇게 해보세요\n" +
        "• 프린터에 랜선이 꽂혀 있다면, [이전]으로 돌아가 '네트워크' 표시가 있는 프린터를 고르거나 IP 주소를 직접 입력해주세요\n" +
        "• 프린터에 USB 선이 꽂혀 있다면, 제조사 드라이버를 설치한 뒤 [이전]에서 프린터 이름(예: SEWOO, BIXOLON)을 골라주세요\n\n" +
        SelfTestHowTo;

    /// <summary>가상 포트용 토스트 한 줄.</summary>
    public static string VirtualPortNoOutputToast(int slotIndex, string portName) =>
        $"프린터 {slotIndex + 1}: {portName}은(는) 실제 프린터가 아닌 가상 포트예요. " +
        "프린터에 랜선이 꽂혀 있다면 포트 칸에 프린터 IP 를 입력해주세요.";

    /// <summary>수동 입력한 IP 가 이미 다른 슬롯에서 쓰일 때의 안내 문구.</summary>
    public static string ManualAddressOccupied(string slotLabel) =>
        $"{slotLabel}에서 이미 사용 중인 프린터예요. 다른 IP 를 입력해주세요.";

    /// <summary>입력 IP 가 이 컴퓨터 네트워크 안에 있는 값인지(공유기 한 대에 같이 붙어 있는지) 판단한다.</summary>
    private static bool IsSameSubnet(System.Net.IPAddress a, System.Net.IPAddress b, System.Net.IPAddress mask)
    {
        var x = a.GetAddressBytes();
        var y = b.GetAddressBytes();
        var m = mask.GetAddressBytes();
        // An unreadable mask (not 4 bytes, or all zeros) is treated as 255.255.255.0. SubnetLabel
        // applies the same fallback, so the subnet check and the label shown to the user always
        // agree.
        if (m.Length != 4 || m.All(v => v == 0))
        {
            // 마스크를 읽지 못하면 가정용 공유기 기본값(255.255.255.0)으로 본다.
            m = new byte[] { 255, 255, 255, 0 };
        }
        for (int i = 0; i < 4; i++)
        {
            if ((x[i] & m[i]) != (y[i] & m[i]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>서브넷 표시용: 공유기 기본 마스크면 'a.b.c.x', 아니면 '네트워크주소/접두길이' 로 보여 준다.</summary>
    private static string SubnetLabel(System.Net.IPAddress ip, System.Net.IPAddress mask)
    {
        // ip is a local IPv4 address taken from the filtered list, so it always has 4 bytes to
        // index.
        var ipBytes = ip.GetAddressBytes();
        var maskBytes = mask.GetAddressBytes();
        if (maskBytes.Length != 4 || maskBytes.All(v => v == 0))
        {
            maskBytes = new byte[] { 255, 255, 255, 0 };
        }
        // The common home-router mask is shown in the shorter "192.168.0.x" form, which staff are
        // more likely to recognise.
        if (maskBytes.SequenceEqual(new byte[] { 255, 255, 255, 0 }))
        {
            return $"{ipBytes[0]}.{ipBytes[1]}.{ipBytes[2]}.x";
        }
        int prefix = maskBytes.Sum(b => System.Numerics.BitOperations.PopCount(b));
        var network = new byte[4];
        for (int i = 0; i < 4; i++)
        {
            network[i] = (byte)(ipBytes[i] & maskBytes[i]);
        }
        return $"{new System.Net.IPAddress(network)}/{prefix}";
    }

    /// <summary>연결 실패 원인의 종류와 보여 줄 안내 문구(단위 테스트용으로 UI 와 분리).</summary>
    public sealed record ConnectFailureGuide(ConnectFailureKind Kind, string Headline, string Guide);

    /// <summary>연결 실패 시 원인 분류.</summary>
    public enum ConnectFailureKind
    {
        /// <summary>이 컴퓨터에 랜(IPv4)이 없거나 링크 로컬(169.254.x.x)뿐인 경우.</summary>
        NoLocalNetwork,
        /// <summary>이 컴퓨터의 네트워크가 입력한 IP 와 다른 경우.</summary>
        DifferentSubnet,
        /// <summary>같은 네트워크인데 프린터가 응답하지 않는 경우.</summary>
        SameSubnetNoResponse,
        /// <summary>입력값을 해석할 수 없어 원인을 가려내지 못한 경우.</summary>
        Unknown
    }
}
