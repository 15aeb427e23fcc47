/*
 * Turns login or session-restore errors into a user-facing LoginFailure: a headline, an optional
 * detail line, whether another account is needed, and a short blocked-reason key. NoStore and
 * TermsNotAgreed build fixed results for the two blocked cases. FromException checks the exception
 * against an ordered series of cases, and the first match wins. When nothing matches, it falls
 * back to a generic failure whose detail names the step, the innermost exception and the log path.
 */
using welretec.Services.Auth;
using welretec.Services.Browser;
using System;

namespace welretec.ViewModels.Login
{
    /// <summary>로그인(또는 세션 복원) 실패를 사용자에게 보여줄 형태로 정리한 결과.</summary>
    public sealed record LoginFailure(
        string Headline,
        string? Detail,
        bool NeedsDifferentAccount,
        string? BlockedReason);

    /// <summary>
    /// Static factory methods that each produce a fully populated LoginFailure; nothing is cached
    /// between calls.
    /// </summary>
    public static class LoginFailurePresenter
    {
        // 서버 코드 TERMS_NOT_AGREED (40001): 비즈프로필 이용약관 동의 필요.
        public const int TermsNotAgreedCode = 40001;

        /// <summary>로그인 성공했지만 비즈 계정으로 열리는 매장이 없는 경우.</summary>
        public static LoginFailure NoStore() => new(
            "이 계정에는 포장주문을 운영 중인 매장이 없어요.\n"
            + "매장을 가입한 사장님 계정으로 다시 로그인해 주세요.",
            "가입 신청 중이라면 승인이 끝난 뒤 로그인할 수 있어요.",
            NeedsDifferentAccount: true,
            BlockedReason: "no_store");

        /// <summary>
        /// Blocked case that does not ask for a different account, unlike NoStore.
        /// </summary>
        public static LoginFailure TermsNotAgreed() => new(
            "해솔 비즈프로필 이용약관 동의가 필요해요.\n"
            + "비즈프로필 앱에서 약관에 동의한 뒤 다시 로그인해 주세요.",
            null,
            false,
            "terms_not_agreed");

        /// <summary>
        /// step and logPath only appear in the detail text of the callback-port and fallback
        /// results; other cases leave Detail null.
        /// </summary>
        public static LoginFailure FromException(Exception ex, string step, string logPath)
        {
            if (ex is NoModernBrowserException nb)
            {
                return new LoginFailure(
                    nb.NoRegisteredBrowser
                        ? "이 컴퓨터에 기본 브라우저가 등록되어 있지 않아요.\n크롬이나 엣지를 설치해 주세요."
                        : "현재 기본 브라우저에서는 로그인이 불가능해요.\n크롬이나 최신 엣지를 설치해 주세요.",
                    null, false, null);
            }

            if (ex is OidcCallbackPortException portEx)
            {
                var detail = $"[{step}] {portEx.Message} · 로그: {logPath}";
                // Only HttpSysErrorCode 5 gets the run-as-administrator headline; every other code
                // gets the generic headline with the same detail.
                if (portEx.HttpSysErrorCode == 5)
                {
                    return new LoginFailure(
                        "Windows 권한 문제로 로그인 창을 열 수 없어요.\n"
                        + "해솔 POS 를 '관리자 권한으로 실행' 한 뒤 다시 시도해 주세요.",
                        detail, false, null);
                }

                return new LoginFailure("로그인에 실패했어요. 다시 시도해 주세요.", detail, false, null);
            }

            // This message check runs before the type checks below, so any exception whose message
            // contains "access_denied" is reported as a cancellation, whatever its type.
            if (ex.Message.Contains("access_denied"))
                return new LoginFailure("로그인이 취소되었습니다.", null, false, null);

            if (ex is NoLinkedBusinessAccountException)
                return NoStore();

            if (ex is BizPlatformAuthException bizEx && bizEx.Code == TermsNotAgreedCode)
                return TermsNotAgreed();

            // Walks to the innermost exception so the detail shows the underlying cause; for
            // example, a wrapper around an IOException reports "IOException: …" rather than the
            // wrapper.
            var root = ex;
            while (root.InnerException != null) root = root.InnerException;
            return new LoginFailure(
                "로그인에 실패했어요. 다시 시도해 주세요.",
                $"[{step}] {root.GetType().Name}: {root.Message} · 로그: {logPath}",
                false, null);
        }
    }
}
