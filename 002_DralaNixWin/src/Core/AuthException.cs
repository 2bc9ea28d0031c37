/*
 * Exception that carries a numeric status and a string code alongside its message.
 */
using System;

namespace DralaNix.Win.Core;

public sealed class AuthException : Exception
{
    public int Status { get; }
    /// <summary>
    /// IsSessionLost compares Code by exact string, so any other spelling or casing does not count
    /// as a lost session.
    /// </summary>
    public string Code { get; }
    public AuthException(int status, string code, string message) : base(message)
    {
        Status = status;
        Code = code;
    }

    /// <summary>会话是否需要重新登录（401 会话类 / 冻结 / 401 设备不一致）。</summary>
    public bool IsSessionLost => Status == 401 && Code is "session_expired" or "no_session" or "device_mismatch"
                              || Status == 403 && Code == "frozen";
}
