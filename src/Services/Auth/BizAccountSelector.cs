using System.Linq;
using System.Collections.Generic;
using welretec.Models;

namespace welretec.Services.Auth;

/// 로그인 후 자동 선택할 사업자 계정을 고른다. 선호 ID가 있으면 그것을 우선한다.
public static class BizAccountSelector
{
    public static BizAccount? SelectPreferred(IEnumerable<BizAccount> accounts, long preferredId = 0)
    {
        if (accounts == null) return null;
        // Ids of 0 or below are dropped. A missing or non-numeric id is parsed as 0.
        var valid = accounts.Where(a => a.Id > 0).ToList();

        // A preferredId of 0 means no preference. A preferred id not in the list falls through to
        // the ACTIVE rule.
        if (preferredId > 0)
        {
            var preferred = valid.FirstOrDefault(a => a.Id == preferredId);
            if (preferred != null) return preferred;
        }

        // 운영 중(ACTIVE)인 첫 계정. 없으면 첫 번째 계정으로 fallback.

        return valid.FirstOrDefault(a => a.Status == "ACTIVE") ?? valid.FirstOrDefault();
    }
}
