/*
 * Builds the error value that every failing call receives. Factory methods fix Kind, Status and a
 * short user-facing Message, and keep the raw text apart in Raw for logs. FromStatus maps an HTTP
 * status to a kind and treats 409 as SaveConflict only when the caller passes conflictFlag.
 */
namespace FenleZo.Net
{
    /// <summary>실패 이유의 표준 형태. 화면/로직은 ErrorMessage와 분기 결과만
    /// 알고, 네트워크 세부(코드·본문·재시도 여부)는 모른다.</summary>
    public sealed class ApiError
    {
        public ApiErrorKind Kind;
        /// <summary>
        /// 0 for failures that have no HTTP status (network, timeout, parse, cancel, local checks).
        /// </summary>
        public long   Status;
        public string Message;   // 사용자에게 보여줄 짧은 문장(한국어)
        public string Raw;       // 로그 전용 — 사용자 화면에 그대로 쏟지 않는다

        public ApiError(ApiErrorKind kind, long status, string message, string raw = null)
        { Kind = kind; Status = status; Message = message; Raw = raw; }

        /// <summary>401 — 로그인을 다시 받아야 하는 상태.</summary>
        public bool NeedsLogin => Kind == ApiErrorKind.Unauthorized;

        public override string ToString() => $"[{Kind}/{Status}] {Message}";

        public static ApiError Network(string raw)
            => new ApiError(ApiErrorKind.Network, 0, "서버에 연결할 수 없습니다. 네트워크를 확인해 주세요.", raw);

        public static ApiError Timeout()
            => new ApiError(ApiErrorKind.Timeout, 0, "서버 응답이 없습니다. 잠시 후 다시 시도해 주세요.");

        public static ApiError Parse(string raw)
            => new ApiError(ApiErrorKind.Parse, 0, "서버 응답을 이해할 수 없습니다.", raw);

        public static ApiError Cancelled()
            => new ApiError(ApiErrorKind.Cancelled, 0, "요청이 취소되었습니다.");

        public static ApiError FromStatus(long status, string serverError, bool conflictFlag, string raw)
        {
            // A 409 without the flag falls through to the general mapping and becomes BadRequest.
            if (status == 409 && conflictFlag)
                return new ApiError(ApiErrorKind.SaveConflict, status,
                    "세이브 충돌: 다른 곳에서 저장이 발생했습니다. 다시 불러와 주세요.", raw);

            // For example, a 503 with no server text gives Kind Server and a message built from
            // the status code.
            var message = string.IsNullOrEmpty(serverError) ? $"오류 ({status})" : serverError;
            // Statuses not matched below, such as 400 or 429, stay BadRequest.
            var kind = ApiErrorKind.BadRequest;
            if (status == 401) kind = ApiErrorKind.Unauthorized;
            else if (status == 403) kind = ApiErrorKind.Forbidden;
            else if (status == 404) kind = ApiErrorKind.NotFound;
            else if (status >= 500) kind = ApiErrorKind.Server;
            return new ApiError(kind, status, message, raw);
        }
    }
}
