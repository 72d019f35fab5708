/*
 * Wraps every HTTP call the client makes to the publishing service behind one HttpClient, and
 * turns each call into a typed response object whose Success and Error fields stand in for
 * exceptions. Sign-in, registration and the security-question recovery calls post JSON without a
 * token. Every other call first checks ClientSession.IsLoggedIn and then builds its request
 * through CreateAuthenticatedRequest, which reads ClientSession.Token for the Bearer header, so a
 * login must come before any of them. LoginAsync, GetMeAsync and ValidateSessionAsync feed
 * ClientSession.Set, while ValidateSessionAsync, GetQueueAsync and Logout can call
 * ClientSession.Clear. Most replies pass through DeserializeResponse, and the outer catch blocks
 * turn whatever it throws into a failed result that carries the message.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace FenbeRo.Core.Remote
{
    /// <summary>
    /// Holds one HttpClient for the lifetime of the instance. No public method lets a network,
    /// timeout or parse failure escape as an exception, so callers read Success and Error on the
    /// returned object and need no try/catch of their own.
    /// </summary>
    public sealed class ApiClient
    {
        /// <summary>
        /// The trailing slash matters because relative endpoints such as login.php are resolved
        /// against BaseAddress. Without it, standard URI resolution would replace the last path
        /// segment instead of appending to it.
        /// </summary>
        private const string BaseUrl = "https://api.service-host.example/api/";

        /// <summary>
        /// Shared by all requests. Headers set in the constructor apply to every call, while the
        /// Authorization header goes on each request message, so a changed ClientSession.Token
        /// takes effect on the next call with no change to this client.
        /// </summary>
        private readonly HttpClient _http;

        public ApiClient()
        {
            // With the default completion option, the 30-second Timeout covers both sending the
            // request and buffering the response. When it runs out, HttpClient raises
            // TaskCanceledException, which every method catches and reports as a timeout.
            _http = new HttpClient
            {
                // API_BASE_URL (ending in /api/) points the client at another service.
                BaseAddress = new Uri(Environment.GetEnvironmentVariable("API_BASE_URL") is { Length: > 0 } url ? url : BaseUrl),
                Timeout = TimeSpan.FromSeconds(30)
            };

            // Accept is cleared before the JSON media type is added, so every request advertises
            // exactly one type.
            _http.DefaultRequestHeaders.Accept.Clear();
            _http.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// Posts the credentials, plus the machine name as device_name, to login.php. The body is
        /// parsed whatever the HTTP status, so a JSON error body from the server reaches the caller
        /// through Error. ClientSession.Set is called only when Success is true, Token is non-blank
        /// and User is present. A reply that claims success without a token is returned as it is
        /// and does not touch the session.
        /// </summary>
        public async Task<ApiLoginResponse> LoginAsync(string username, string password)
        {
            try
            {
                // Default serializer options apply no naming policy, so the anonymous type's
                // property names become the JSON keys exactly as written, snake_case included.
                var payload = new
                {
                    username = username,
                    password = password,
                    device_name = Environment.MachineName
                };

                string json =
                    JsonSerializer.Serialize(payload);

                // StringContent with UTF-8 and this media type sends the header Content-Type:
                // application/json; charset=utf-8.
                using var content =
                    new StringContent(
                        json,
                        Encoding.UTF8,
                        "application/json");

                // Uses PostAsync instead of CreateAuthenticatedRequest because no token exists
                // before sign-in. The status code is never inspected in this method.
                using var response =
                    await _http.PostAsync(
                        "login.php",
                        content);

                string responseJson =
                    await response.Content
                        .ReadAsStringAsync();

                // An empty or whitespace body becomes a failed result here. Otherwise Deserialize
                // would throw a JsonException on the empty input and it would land in the general
                // catch with a less specific message.
                if (string.IsNullOrWhiteSpace(responseJson))
                {
                    return new ApiLoginResponse
                    {
                        Success = false,
                        Error = "السيرفر أعاد استجابة فارغة."
                    };
                }

                // Case-insensitive matching lets lowercase keys in the body bind to the PascalCase
                // properties Success, Token, User and Error.
                var result =
                    JsonSerializer.Deserialize<ApiLoginResponse>(
                        responseJson,
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });

                // Deserialize returns null only when the body is the JSON literal null. Any other
                // malformed text throws instead, and the general catch below handles that.
                if (result == null)
                {
                    return new ApiLoginResponse
                    {
                        Success = false,
                        Error = "استجابة السيرفر غير صالحة."
                    };
                }

                // All three conditions must hold. A success reply whose User is null still returns
                // Success true, but the session is left unchanged.
                if (result.Success &&
                    !string.IsNullOrWhiteSpace(result.Token) &&
                    result.User != null)
                {
                    ClientSession.Set(
                        result.Token,
                        result.User);
                }

                return result;
            }
            catch (TaskCanceledException)
            {
                // A timeout gets its own message instead of the general one. The exception text is
                // left out because it adds nothing for the user.
                return new ApiLoginResponse
                {
                    Success = false,
                    Error = "انتهت مهلة الاتصال بالسيرفر."
                };
            }
            catch (HttpRequestException ex)
            {
                // The exception message goes after a newline, so the underlying transport reason
                // appears beneath the fixed text.
                return new ApiLoginResponse
                {
                    Success = false,
                    Error = "تعذر الاتصال بالسيرفر.\n" + ex.Message
                };
            }
            catch (Exception ex)
            {
                // Anything else ends up here with its message appended, including a JsonException
                // from a malformed body, since this method parses without its own JSON handler.
                return new ApiLoginResponse
                {
                    Success = false,
                    Error = "حدث خطأ أثناء تسجيل الدخول:\n" + ex.Message
                };
            }
        }

        /// <summary>
        /// Sends all five fields to register.php without a token. password and confirmPassword are
        /// not compared locally. Unlike LoginAsync, it never calls ClientSession.Set, so a
        /// successful registration does not sign the user in through this method.
        /// </summary>
        public async Task<ApiRegisterResponse> RegisterAsync(
            string username,
            string password,
            string confirmPassword,
            string securityQuestion,
            string securityAnswer)
        {
            try
            {
                // Values are sent exactly as given, with no trimming. The recovery methods further
                // down do trim theirs.
                var payload = new
                {
                    username = username,
                    password = password,
                    confirm_password = confirmPassword,
                    security_question = securityQuestion,
                    security_answer = securityAnswer
                };

                string json =
                    JsonSerializer.Serialize(payload);

                using var content =
                    new StringContent(
                        json,
                        Encoding.UTF8,
                        "application/json");

                // As in LoginAsync, the HTTP status is ignored and the body is parsed directly, so
                // a non-2xx reply with a JSON error still fills Error.
                using var response =
                    await _http.PostAsync(
                        "register.php",
                        content);

                string responseJson =
                    await response.Content
                        .ReadAsStringAsync();

                // An empty body is reported as a failure before parsing, for the same reason as in
                // LoginAsync.
                if (string.IsNullOrWhiteSpace(responseJson))
                {
                    return new ApiRegisterResponse
                    {
                        Success = false,
                        Error = "السيرفر أعاد استجابة فارغة."
                    };
                }

                var result =
                    JsonSerializer.Deserialize<ApiRegisterResponse>(
                        responseJson,
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });

                // Reached only for a literal null body. Malformed JSON throws and goes to the
                // general catch.
                if (result == null)
                {
                    return new ApiRegisterResponse
                    {
                        Success = false,
                        Error = "استجابة السيرفر غير صالحة."
                    };
                }

                return result;
            }
            catch (TaskCanceledException)
            {
                return new ApiRegisterResponse
                {
                    Success = false,
                    Error = "انتهت مهلة الاتصال بالسيرفر."
                };
            }
            catch (HttpRequestException ex)
            {
                return new ApiRegisterResponse
                {
                    Success = false,
                    Error = "تعذر الاتصال بالسيرفر.\n" + ex.Message
                };
            }
            catch (Exception ex)
            {
                return new ApiRegisterResponse
                {
                    Success = false,
                    Error = "حدث خطأ أثناء إنشاء الحساب:\n" + ex.Message
                };
            }
        }

        /// <summary>
        /// Fetches the current user from me.php. On success it calls ClientSession.Set with the
        /// existing token and the User from the reply, so the token is kept and only the user part
        /// is passed in fresh. Unlike ValidateSessionAsync, it gives 401 no special treatment: the
        /// body is parsed as usual and ClientSession is not cleared.
        /// </summary>
        public async Task<ApiMeResponse> GetMeAsync()
        {
            try
            {
                // The same guard opens every token-based method, so no authenticated request is
                // ever built while IsLoggedIn is false.
                if (!ClientSession.IsLoggedIn)
                {
                    return new ApiMeResponse
                    {
                        Success = false,
                        Error = "غير مسجل الدخول."
                    };
                }

                // The request message is created per call and disposed after the send; only the
                // shared HttpClient outlives the method.
                using var request =
                    CreateAuthenticatedRequest(
                        HttpMethod.Get,
                        "me.php");

                using var response =
                    await _http.SendAsync(request);

                // The body is read before any check, and the status code is never examined here,
                // so a JSON body sent with an error status is still parsed into the result.
                string json =
                    await response.Content
                        .ReadAsStringAsync();

                if (string.IsNullOrWhiteSpace(json))
                {
                    return new ApiMeResponse
                    {
                        Success = false,
                        Error = "السيرفر أعاد استجابة فارغة."
                    };
                }

                var result =
                    JsonSerializer.Deserialize<ApiMeResponse>(
                        json,
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });

                if (result == null)
                {
                    return new ApiMeResponse
                    {
                        Success = false,
                        Error = "استجابة السيرفر غير صالحة."
                    };
                }

                // The token is re-read from ClientSession rather than taken from the reply,
                // because this method uses only User from me.php. The null-forgiving operator on
                // the next line rests on the IsNullOrWhiteSpace check in this condition.
                if (result.Success &&
                    result.User != null &&
                    !string.IsNullOrWhiteSpace(ClientSession.Token))
                {
                    ClientSession.Set(
                        ClientSession.Token!,
                        result.User);
                }

                return result;
            }
            catch (TaskCanceledException)
            {
                return new ApiMeResponse
                {
                    Success = false,
                    Error = "انتهت مهلة الاتصال بالسيرفر."
                };
            }
            catch (HttpRequestException ex)
            {
                return new ApiMeResponse
                {
                    Success = false,
                    Error = "تعذر الاتصال بالسيرفر.\n" + ex.Message
                };
            }
            catch (Exception ex)
            {
                return new ApiMeResponse
                {
                    Success = false,
                    Error = "حدث خطأ:\n" + ex.Message
                };
            }
        }

        /// <summary>
        /// A thin wrapper around groups-list.php. A non-2xx status, an empty body or malformed JSON
        /// becomes an exception in DeserializeResponse, and the general catch then turns it into a
        /// failed result. Its Error starts with this method's own prefix, followed by the HTTP
        /// status and a body preview.
        /// </summary>
        public async Task<ApiGroupsResponse> GetGroupsAsync()
        {
            try
            {
                if (!ClientSession.IsLoggedIn)
                {
                    return new ApiGroupsResponse
                    {
                        Success = false,
                        Error = "غير مسجل الدخول."
                    };
                }

                using var request =
                    CreateAuthenticatedRequest(
                        HttpMethod.Get,
                        "groups-list.php");

                using var response =
                    await _http.SendAsync(request);

                // Any result returned here is non-null and came with a 2xx status. Its Success
                // value is whatever the server put in the body.
                return await DeserializeResponse<ApiGroupsResponse>(response);
            }
            catch (TaskCanceledException)
            {
                return new ApiGroupsResponse
                {
                    Success = false,
                    Error = "انتهت مهلة الاتصال بالسيرفر."
                };
            }
            catch (HttpRequestException ex)
            {
                return new ApiGroupsResponse
                {
                    Success = false,
                    Error = "تعذر الاتصال بالسيرفر.\n" + ex.Message
                };
            }
            catch (Exception ex)
            {
                return new ApiGroupsResponse
                {
                    Success = false,
                    Error = "حدث خطأ أثناء تحميل الجروبات:\n" + ex.Message
                };
            }
        }

        /// <summary>
        /// A null, empty or whitespace status fetches posts-list.php with no filter. Otherwise the
        /// value is escaped into the query string; for example "in review" becomes
        /// ?status=in%20review, so spaces, ampersands and the like cannot break the URL.
        /// </summary>
        public async Task<ApiPostsResponse> GetPostsAsync(string? status = null)
        {
            try
            {
                if (!ClientSession.IsLoggedIn)
                {
                    return new ApiPostsResponse
                    {
                        Success = false,
                        Error = "غير مسجل الدخول."
                    };
                }

                string endpoint = "posts-list.php";

                if (!string.IsNullOrWhiteSpace(status))
                {
                    // EscapeDataString encodes every reserved character, so a value such as a&b is
                    // sent as a%26b and stays one parameter.
                    endpoint += "?status=" + Uri.EscapeDataString(status);
                }

                using var request =
                    CreateAuthenticatedRequest(
                        HttpMethod.Get,
                        endpoint);

                using var response =
                    await _http.SendAsync(request);

                return await DeserializeResponse<ApiPostsResponse>(response);
            }
            catch (TaskCanceledException)
            {
                return new ApiPostsResponse
                {
                    Success = false,
                    Error = "انتهت مهلة الاتصال بالسيرفر."
                };
            }
            catch (HttpRequestException ex)
            {
                return new ApiPostsResponse
                {
                    Success = false,
                    Error = "تعذر الاتصال بالسيرفر.\n" + ex.Message
                };
            }
            catch (Exception ex)
            {
                return new ApiPostsResponse
                {
                    Success = false,
                    Error = "حدث خطأ أثناء تحميل المنشورات:\n" + ex.Message
                };
            }
        }

        /// <summary>
        /// Makes the same me.php call as GetMeAsync, but a 401 clears ClientSession before anything
        /// is parsed. That makes this the call that drops a token the server no longer accepts.
        /// Every other status falls through to the same parse-and-refresh path as GetMeAsync.
        /// </summary>
        public async Task<ApiMeResponse> ValidateSessionAsync()
        {
            try
            {
                if (!ClientSession.IsLoggedIn)
                {
                    return new ApiMeResponse
                    {
                        Success = false,
                        Error = "غير مسجل الدخول."
                    };
                }

                using var request =
                    CreateAuthenticatedRequest(
                        HttpMethod.Get,
                        "me.php");

                using var response =
                    await _http.SendAsync(request);

                string json =
                    await response.Content
                        .ReadAsStringAsync();

                // The 401 check comes before the empty-body check, so an unauthorized reply with
                // no body still clears the session instead of being reported as an empty response.
                if (response.StatusCode ==
                    System.Net.HttpStatusCode.Unauthorized)
                {
                    ClientSession.Clear();

                    return new ApiMeResponse
                    {
                        Success = false,
                        Error = "جلسة تسجيل الدخول غير صالحة أو منتهية."
                    };
                }

                // For every non-401 status the body is parsed below without looking at the status,
                // the same as in GetMeAsync.
                if (string.IsNullOrWhiteSpace(json))
                {
                    return new ApiMeResponse
                    {
                        Success = false,
                        Error = "السيرفر أعاد استجابة فارغة."
                    };
                }

                var result =
                    JsonSerializer.Deserialize<ApiMeResponse>(
                        json,
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });

                if (result == null)
                {
                    return new ApiMeResponse
                    {
                        Success = false,
                        Error = "استجابة السيرفر غير صالحة."
                    };
                }

                // Refreshes the user while keeping the current token, as GetMeAsync does. The
                // null-forgiving operator is backed by the check in this condition.
                if (result.Success &&
                    result.User != null &&
                    !string.IsNullOrWhiteSpace(ClientSession.Token))
                {
                    ClientSession.Set(
                        ClientSession.Token!,
                        result.User);
                }

                return result;
            }
            catch (TaskCanceledException)
            {
                return new ApiMeResponse
                {
                    Success = false,
                    Error = "انتهت مهلة الاتصال بالسيرفر."
                };
            }
            catch (HttpRequestException ex)
            {
                return new ApiMeResponse
                {
                    Success = false,
                    Error = "تعذر الاتصال بالسيرفر.\n" + ex.Message
                };
            }
            catch (Exception ex)
            {
                return new ApiMeResponse
                {
                    Success = false,
                    Error = "حدث خطأ أثناء التحقق من الجلسة:\n" + ex.Message
                };
            }
        }

        /// <summary>
        /// Reads up to limit queued publishing jobs from queue.php. It parses the body itself
        /// rather than through DeserializeResponse, which lets it give 401 and 403 their own
        /// results and still read a JSON body sent with any other status. For example, a 500 whose
        /// body is valid JSON with Success false is returned as parsed instead of as an HTTP error
        /// text.
        /// </summary>
        public async Task<ApiQueueResponse> GetQueueAsync(int limit = 1)
        {
            try
            {
                if (!ClientSession.IsLoggedIn)
                {
                    return new ApiQueueResponse
                    {
                        Success = false,
                        Error = "غير مسجل الدخول."
                    };
                }

                // Clamps limit into the range 1 to 20 before it goes into the query. For example,
                // 0 or -5 become 1, 50 becomes 20, and 7 is sent unchanged.
                if (limit < 1)
                {
                    limit = 1;
                }

                if (limit > 20)
                {
                    limit = 20;
                }

                // limit is an int, so interpolating it into the query needs no escaping.
                using var request =
                    CreateAuthenticatedRequest(
                        HttpMethod.Get,
                        $"queue.php?limit={limit}");

                using var response =
                    await _http.SendAsync(request);

                string json =
                    await response.Content
                        .ReadAsStringAsync();

                // As in ValidateSessionAsync, a 401 clears the session and returns a fixed failure
                // without looking at the body.
                if (response.StatusCode ==
                    System.Net.HttpStatusCode.Unauthorized)
                {
                    ClientSession.Clear();

                    return new ApiQueueResponse
                    {
                        Success = false,
                        Error = "السيرفر رفض جلسة تسجيل الدخول."
                    };
                }

                // A 403 returns its own failure but leaves ClientSession intact, so the token
                // stays usable for the other calls.
                if (response.StatusCode ==
                    System.Net.HttpStatusCode.Forbidden)
                {
                    return new ApiQueueResponse
                    {
                        Success = false,
                        Error = "الحساب الحالي غير مسموح له بقراءة Queue."
                    };
                }

                // Checked after the status branches, so an empty 401 or 403 still gets its
                // specific handling.
                if (string.IsNullOrWhiteSpace(json))
                {
                    return new ApiQueueResponse
                    {
                        Success = false,
                        Error = "السيرفر أعاد استجابة فارغة من Queue."
                    };
                }

                ApiQueueResponse? result;

                // Parse errors are caught here rather than left to the outer catch, so the result
                // can report the HTTP status, a body preview and the parser's message together.
                try
                {
                    result =
                        JsonSerializer.Deserialize<ApiQueueResponse>(
                            json,
                            new JsonSerializerOptions
                            {
                                PropertyNameCaseInsensitive = true
                            });
                }
                catch (JsonException jsonEx)
                {
                    // The preview turns CR and LF into spaces so the body fits on one line of the
                    // message, then trims it. A body of 1,200 characters keeps only its first 500.
                    string preview = json
                        .Replace("\r", " ")
                        .Replace("\n", " ")
                        .Trim();

                    if (preview.Length > 500)
                    {
                        preview = preview.Substring(0, 500);
                    }

                    // The status appears both as a number and as its enum name, for example "HTTP
                    // 502 BadGateway".
                    return new ApiQueueResponse
                    {
                        Success = false,
                        Error =
                            "استجابة Queue ليست JSON صالحًا. " +
                            "HTTP " + ((int)response.StatusCode) +
                            " " + response.StatusCode + "\n" +
                            "Response: " + preview + "\n" +
                            "JSON: " + jsonEx.Message
                    };
                }

                // Reached only when the body is the JSON literal null.
                if (result == null)
                {
                    return new ApiQueueResponse
                    {
                        Success = false,
                        Error = "استجابة Queue غير صالحة."
                    };
                }

                // A failed result with no Error gets a generic one, so a caller that shows Error
                // never displays a blank message for this call.
                if (!result.Success &&
                    string.IsNullOrWhiteSpace(result.Error))
                {
                    result.Error = "Queue أعادت استجابة غير ناجحة بدون سبب.";
                }

                return result;
            }
            catch (TaskCanceledException)
            {
                return new ApiQueueResponse
                {
                    Success = false,
                    Error = "انتهت مهلة الاتصال بالسيرفر."
                };
            }
            catch (HttpRequestException ex)
            {
                return new ApiQueueResponse
                {
                    Success = false,
                    Error = "تعذر الاتصال بالسيرفر.\n" + ex.Message
                };
            }
            catch (Exception ex)
            {
                return new ApiQueueResponse
                {
                    Success = false,
                    Error = "حدث خطأ أثناء قراءة قائمة النشر:\n" + ex.Message
                };
            }
        }

        /// <summary>
        /// Posts the queue_id of one job to queue-claim.php with the Bearer header. queueId is not
        /// range-checked here, so any int is sent. Because the reply goes through
        /// DeserializeResponse, a claim refused with a non-2xx status ends as a failed result whose
        /// Error holds the status and a body preview, not the server's parsed error field.
        /// </summary>
        public async Task<ApiClaimResponse> ClaimQueueAsync(int queueId)
        {
            try
            {
                if (!ClientSession.IsLoggedIn)
                {
                    return new ApiClaimResponse
                    {
                        Success = false,
                        Error = "غير مسجل الدخول."
                    };
                }

                var payload = new
                {
                    queue_id = queueId
                };

                string json =
                    JsonSerializer.Serialize(payload);

                using var content =
                    new StringContent(
                        json,
                        Encoding.UTF8,
                        "application/json");

                // CreateAuthenticatedRequest sets only the method, endpoint and header, so the
                // JSON body is attached to the message afterwards.
                using var request =
                    CreateAuthenticatedRequest(
                        HttpMethod.Post,
                        "queue-claim.php");

                request.Content = content;

                using var response =
                    await _http.SendAsync(request);

                // A 2xx reply is returned as parsed. Whether the claim was granted is read from
                // the result's Success.
                return await DeserializeResponse<ApiClaimResponse>(response);
            }
            catch (TaskCanceledException)
            {
                return new ApiClaimResponse
                {
                    Success = false,
                    Error = "انتهت مهلة الاتصال بالسيرفر."
                };
            }
            catch (HttpRequestException ex)
            {
                return new ApiClaimResponse
                {
                    Success = false,
                    Error = "تعذر الاتصال بالسيرفر.\n" + ex.Message
                };
            }
            catch (Exception ex)
            {
                return new ApiClaimResponse
                {
                    Success = false,
                    Error = "حدث خطأ أثناء حجز مهمة النشر:\n" + ex.Message
                };
            }
        }

        /// <summary>
        /// Reports the outcome of a claimed job to queue-result.php. The bool becomes the string
        /// "success" or "failed", and message is sent as given. responseData is serialized by its
        /// runtime type because the property is typed object; when it is omitted, it is written as
        /// JSON null, since default options keep null values.
        /// </summary>
        public async Task<ApiQueueResultResponse> SendQueueResultAsync(
            int queueId,
            bool success,
            string message,
            object? responseData = null)
        {
            try
            {
                if (!ClientSession.IsLoggedIn)
                {
                    return new ApiQueueResultResponse
                    {
                        Success = false,
                        Error = "غير مسجل الدخول."
                    };
                }

                // Keys are snake_case as written. For example, (12, false, "timeout") produces
                // {"queue_id":12,"result":"failed","message":"timeout","response_data":null}.
                var payload = new
                {
                    queue_id = queueId,
                    result = success ? "success" : "failed",
                    message = message,
                    response_data = responseData
                };

                string json =
                    JsonSerializer.Serialize(payload);

                using var content =
                    new StringContent(
                        json,
                        Encoding.UTF8,
                        "application/json");

                using var request =
                    CreateAuthenticatedRequest(
                        HttpMethod.Post,
                        "queue-result.php");

                // The content is attached after the request is created, as in ClaimQueueAsync.
                // Both are declared with using, and disposing the request disposes its content as
                // well.
                request.Content = content;

                using var response =
                    await _http.SendAsync(request);

                // Failures sent with a non-2xx status arrive as the general catch's message, not
                // as the server's own error field.
                return await DeserializeResponse<ApiQueueResultResponse>(response);
            }
            catch (TaskCanceledException)
            {
                return new ApiQueueResultResponse
                {
                    Success = false,
                    Error = "انتهت مهلة الاتصال بالسيرفر."
                };
            }
            catch (HttpRequestException ex)
            {
                return new ApiQueueResultResponse
                {
                    Success = false,
                    Error = "تعذر الاتصال بالسيرفر.\n" + ex.Message
                };
            }
            catch (Exception ex)
            {
                return new ApiQueueResultResponse
                {
                    Success = false,
                    Error = "حدث خطأ أثناء إرسال نتيجة النشر:\n" + ex.Message
                };
            }
        }

        /// <summary>
        /// The recovery calls need no session and carry no Authorization header, since they use
        /// PostAsync directly. A blank username is rejected locally, and a valid one is trimmed
        /// before sending, so " bob " and "bob" produce the same request.
        /// </summary>
        public async Task<ApiForgotPasswordResponse> GetSecurityQuestionAsync(string username)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(username))
                {
                    return new ApiForgotPasswordResponse
                    {
                        Success = false,
                        Error = "اسم المستخدم مطلوب."
                    };
                }

                // Trim is safe here because the blank check above has already ruled out null.
                var payload = new
                {
                    username = username.Trim()
                };

                string json = JsonSerializer.Serialize(payload);

                using var content =
                    new StringContent(
                        json,
                        Encoding.UTF8,
                        "application/json");

                using var response =
                    await _http.PostAsync(
                        "forgot-password.php",
                        content);

                // Unlike LoginAsync, this goes through DeserializeResponse, so an unknown username
                // answered with a non-2xx status shows up as HTTP text in Error.
                return await DeserializeResponse<ApiForgotPasswordResponse>(response);
            }
            catch (TaskCanceledException)
            {
                return new ApiForgotPasswordResponse
                {
                    Success = false,
                    Error = "انتهت مهلة الاتصال بالسيرفر."
                };
            }
            catch (HttpRequestException ex)
            {
                return new ApiForgotPasswordResponse
                {
                    Success = false,
                    Error = "تعذر الاتصال بالسيرفر.\n" + ex.Message
                };
            }
            catch (Exception ex)
            {
                return new ApiForgotPasswordResponse
                {
                    Success = false,
                    Error = "حدث خطأ أثناء الحصول على سؤال الأمان:\n" + ex.Message
                };
            }
        }

        /// <summary>
        /// Both fields are required and both are trimmed, so leading or trailing spaces typed by
        /// the user do not change what is sent. This method never calls ClientSession. Whatever the
        /// reply carries beyond Success and Error is left to the caller.
        /// </summary>
        public async Task<ApiVerifySecurityAnswerResponse> VerifySecurityAnswerAsync(
            string username,
            string securityAnswer)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(username))
                {
                    return new ApiVerifySecurityAnswerResponse
                    {
                        Success = false,
                        Error = "اسم المستخدم مطلوب."
                    };
                }

                // The checks run in order, so a request with both fields blank reports the missing
                // username first.
                if (string.IsNullOrWhiteSpace(securityAnswer))
                {
                    return new ApiVerifySecurityAnswerResponse
                    {
                        Success = false,
                        Error = "إجابة الأمان مطلوبة."
                    };
                }

                // The username is trimmed the same way as in GetSecurityQuestionAsync, so both
                // recovery steps send the same name for the same input.
                var payload = new
                {
                    username = username.Trim(),
                    security_answer = securityAnswer.Trim()
                };

                string json = JsonSerializer.Serialize(payload);

                using var content =
                    new StringContent(
                        json,
                        Encoding.UTF8,
                        "application/json");

                using var response =
                    await _http.PostAsync(
                        "verify-security-answer.php",
                        content);

                return await DeserializeResponse<ApiVerifySecurityAnswerResponse>(response);
            }
            catch (TaskCanceledException)
            {
                return new ApiVerifySecurityAnswerResponse
                {
                    Success = false,
                    Error = "انتهت مهلة الاتصال بالسيرفر."
                };
            }
            catch (HttpRequestException ex)
            {
                return new ApiVerifySecurityAnswerResponse
                {
                    Success = false,
                    Error = "تعذر الاتصال بالسيرفر.\n" + ex.Message
                };
            }
            catch (Exception ex)
            {
                return new ApiVerifySecurityAnswerResponse
                {
                    Success = false,
                    Error = "حدث خطأ أثناء التحقق من إجابة الأمان:\n" + ex.Message
                };
            }
        }

        /// <summary>
        /// Lists schedules from schedule-list.php. Error handling follows the same
        /// DeserializeResponse pattern as GetGroupsAsync.
        /// </summary>
        public async Task<ApiScheduleListResponse> GetSchedulesAsync()
        {
            try
            {
                if (!ClientSession.IsLoggedIn)
                {
                    return new ApiScheduleListResponse
                    {
                        Success = false,
                        Error = "غير مسجل الدخول."
                    };
                }

                using var request =
                    CreateAuthenticatedRequest(
                        HttpMethod.Get,
                        "schedule-list.php");

                using var response =
                    await _http.SendAsync(request);

                return await DeserializeResponse<ApiScheduleListResponse>(response);
            }
            catch (TaskCanceledException)
            {
                return new ApiScheduleListResponse
                {
                    Success = false,
                    Error = "انتهت مهلة الاتصال بالسيرفر."
                };
            }
            catch (HttpRequestException ex)
            {
                return new ApiScheduleListResponse
                {
                    Success = false,
                    Error = "تعذر الاتصال بالسيرفر.\n" + ex.Message
                };
            }
            catch (Exception ex)
            {
                return new ApiScheduleListResponse
                {
                    Success = false,
                    Error = "حدث خطأ أثناء تحميل الجدولة:\n" + ex.Message
                };
            }
        }

        /// <summary>
        /// The request object is serialized with default options, so its JSON keys follow
        /// ScheduleCreateRequest's own property names and any serialization attributes on them;
        /// nothing is renamed here.
        /// </summary>
        public async Task<ApiScheduleCreateResponse> CreateScheduleAsync(
            ScheduleCreateRequest schedule)
        {
            try
            {
                if (!ClientSession.IsLoggedIn)
                {
                    return new ApiScheduleCreateResponse
                    {
                        Success = false,
                        Error = "غير مسجل الدخول."
                    };
                }

                // The login check runs first, so a signed-out caller gets the not-logged-in error
                // even when schedule is null.
                if (schedule == null)
                {
                    return new ApiScheduleCreateResponse
                    {
                        Success = false,
                        Error = "بيانات الجدولة مطلوبة."
                    };
                }

                // No field of the schedule is validated locally. Empty or out-of-range values go
                // to the server as they are.
                string json =
                    JsonSerializer.Serialize(schedule);

                using var content =
                    new StringContent(
                        json,
                        Encoding.UTF8,
                        "application/json");

                using var request =
                    CreateAuthenticatedRequest(
                        HttpMethod.Post,
                        "schedule-create.php");

                request.Content = content;

                using var response =
                    await _http.SendAsync(request);

                return await DeserializeResponse<ApiScheduleCreateResponse>(response);
            }
            catch (TaskCanceledException)
            {
                return new ApiScheduleCreateResponse
                {
                    Success = false,
                    Error = "انتهت مهلة الاتصال بالسيرفر."
                };
            }
            catch (HttpRequestException ex)
            {
                return new ApiScheduleCreateResponse
                {
                    Success = false,
                    Error = "تعذر الاتصال بالسيرفر.\n" + ex.Message
                };
            }
            catch (Exception ex)
            {
                return new ApiScheduleCreateResponse
                {
                    Success = false,
                    Error = "حدث خطأ أثناء إنشاء الجدولة:\n" + ex.Message
                };
            }
        }

        /// <summary>
        /// Posts the whole ScheduleUpdateRequest to schedule-update.php using POST, not PUT. Key
        /// naming follows the request type, as in CreateScheduleAsync.
        /// </summary>
        public async Task<ApiScheduleUpdateResponse> UpdateScheduleAsync(
            ScheduleUpdateRequest schedule)
        {
            try
            {
                if (!ClientSession.IsLoggedIn)
                {
                    return new ApiScheduleUpdateResponse
                    {
                        Success = false,
                        Error = "غير مسجل الدخول."
                    };
                }

                // A null argument is rejected before serialization, so Serialize never receives
                // null from this method.
                if (schedule == null)
                {
                    return new ApiScheduleUpdateResponse
                    {
                        Success = false,
                        Error = "بيانات الجدولة مطلوبة."
                    };
                }

                string json =
                    JsonSerializer.Serialize(schedule);

                using var content =
                    new StringContent(
                        json,
                        Encoding.UTF8,
                        "application/json");

                using var request =
                    CreateAuthenticatedRequest(
                        HttpMethod.Post,
                        "schedule-update.php");

                request.Content = content;

                using var response =
                    await _http.SendAsync(request);

                return await DeserializeResponse<ApiScheduleUpdateResponse>(response);
            }
            catch (TaskCanceledException)
            {
                return new ApiScheduleUpdateResponse
                {
                    Success = false,
                    Error = "انتهت مهلة الاتصال بالسيرفر."
                };
            }
            catch (HttpRequestException ex)
            {
                return new ApiScheduleUpdateResponse
                {
                    Success = false,
                    Error = "تعذر الاتصال بالسيرفر.\n" + ex.Message
                };
            }
            catch (Exception ex)
            {
                return new ApiScheduleUpdateResponse
                {
                    Success = false,
                    Error = "حدث خطأ أثناء تعديل الجدولة:\n" + ex.Message
                };
            }
        }

        /// <summary>
        /// postId must be positive; 0 or a negative id returns a failure without a network call.
        /// Cancel and delete send the same post_id body and differ only in endpoint, so what each
        /// one does to the schedule is decided by the server.
        /// </summary>
        public async Task<ApiScheduleActionResponse> CancelScheduleAsync(int postId)
        {
            try
            {
                if (!ClientSession.IsLoggedIn)
                {
                    return new ApiScheduleActionResponse
                    {
                        Success = false,
                        Error = "غير مسجل الدخول."
                    };
                }

                if (postId <= 0)
                {
                    return new ApiScheduleActionResponse
                    {
                        Success = false,
                        Error = "رقم الجدولة غير صالح."
                    };
                }

                // Produces a body such as {"post_id":42}.
                var payload = new { post_id = postId };

                string json = JsonSerializer.Serialize(payload);

                using var content =
                    new StringContent(
                        json,
                        Encoding.UTF8,
                        "application/json");

                using var request =
                    CreateAuthenticatedRequest(
                        HttpMethod.Post,
                        "schedule-cancel.php");

                request.Content = content;

                using var response =
                    await _http.SendAsync(request);

                return await DeserializeResponse<ApiScheduleActionResponse>(response);
            }
            catch (TaskCanceledException)
            {
                return new ApiScheduleActionResponse
                {
                    Success = false,
                    Error = "انتهت مهلة الاتصال بالسيرفر."
                };
            }
            catch (HttpRequestException ex)
            {
                return new ApiScheduleActionResponse
                {
                    Success = false,
                    Error = "تعذر الاتصال بالسيرفر.\n" + ex.Message
                };
            }
            catch (Exception ex)
            {
                return new ApiScheduleActionResponse
                {
                    Success = false,
                    Error = "حدث خطأ أثناء إلغاء الجدولة:\n" + ex.Message
                };
            }
        }

        /// <summary>
        /// Mirrors CancelScheduleAsync but targets schedule-delete.php. Its local checks and error
        /// shapes are the same.
        /// </summary>
        public async Task<ApiScheduleActionResponse> DeleteScheduleAsync(int postId)
        {
            try
            {
                if (!ClientSession.IsLoggedIn)
                {
                    return new ApiScheduleActionResponse
                    {
                        Success = false,
                        Error = "غير مسجل الدخول."
                    };
                }

                // The same positive-id rule as CancelScheduleAsync applies. A default int of 0
                // never reaches the server.
                if (postId <= 0)
                {
                    return new ApiScheduleActionResponse
                    {
                        Success = false,
                        Error = "رقم الجدولة غير صالح."
                    };
                }

                var payload = new { post_id = postId };

                string json = JsonSerializer.Serialize(payload);

                using var content =
                    new StringContent(
                        json,
                        Encoding.UTF8,
                        "application/json");

                using var request =
                    CreateAuthenticatedRequest(
                        HttpMethod.Post,
                        "schedule-delete.php");

                request.Content = content;

                using var response =
                    await _http.SendAsync(request);

                return await DeserializeResponse<ApiScheduleActionResponse>(response);
            }
            catch (TaskCanceledException)
            {
                return new ApiScheduleActionResponse
                {
                    Success = false,
                    Error = "انتهت مهلة الاتصال بالسيرفر."
                };
            }
            catch (HttpRequestException ex)
            {
                return new ApiScheduleActionResponse
                {
                    Success = false,
                    Error = "تعذر الاتصال بالسيرفر.\n" + ex.Message
                };
            }
            catch (Exception ex)
            {
                return new ApiScheduleActionResponse
                {
                    Success = false,
                    Error = "حدث خطأ أثناء حذف الجدولة:\n" + ex.Message
                };
            }
        }


        /// <summary>
        /// Lists the accounts stored for the signed-in user from facebook-accounts-list.php,
        /// following the DeserializeResponse pattern.
        /// </summary>
        public async Task<ApiFacebookAccountsResponse> GetFacebookAccountsAsync()
        {
            try
            {
                if (!ClientSession.IsLoggedIn)
                {
                    return new ApiFacebookAccountsResponse
                    {
                        Success = false,
                        Error = "غير مسجل الدخول."
                    };
                }

                using var request =
                    CreateAuthenticatedRequest(
                        HttpMethod.Get,
                        "facebook-accounts-list.php");

                using var response =
                    await _http.SendAsync(request);

                return await DeserializeResponse<ApiFacebookAccountsResponse>(response);
            }
            catch (TaskCanceledException)
            {
                return new ApiFacebookAccountsResponse
                {
                    Success = false,
                    Error = "انتهت مهلة الاتصال بالسيرفر."
                };
            }
            catch (HttpRequestException ex)
            {
                return new ApiFacebookAccountsResponse
                {
                    Success = false,
                    Error = "تعذر الاتصال بالسيرفر.\n" + ex.Message
                };
            }
            catch (Exception ex)
            {
                return new ApiFacebookAccountsResponse
                {
                    Success = false,
                    Error = "حدث خطأ أثناء تحميل حسابات Facebook:\n" + ex.Message
                };
            }
        }

        /// <summary>
        /// Only accountKey is mandatory. A blank name is replaced by a fixed default, a blank
        /// profileStoragePath is sent as JSON null, and allow_publishing is always true whatever
        /// the arguments. For example, ("k1", "", " ") sends name "Facebook Account" and
        /// profile_storage_path null.
        /// </summary>
        public async Task<ApiFacebookAccountSyncResponse> SyncFacebookAccountAsync(
            string accountKey,
            string name,
            string? profileStoragePath = null,
            bool isActive = true)
        {
            try
            {
                if (!ClientSession.IsLoggedIn)
                {
                    return new ApiFacebookAccountSyncResponse
                    {
                        Success = false,
                        Error = "غير مسجل الدخول."
                    };
                }

                if (string.IsNullOrWhiteSpace(accountKey))
                {
                    return new ApiFacebookAccountSyncResponse
                    {
                        Success = false,
                        Error = "Account Key مطلوب."
                    };
                }

                // Replacing a blank name here means the Trim call below never runs on null.
                if (string.IsNullOrWhiteSpace(name))
                {
                    name = "Facebook Account";
                }

                // The path is trimmed only when non-blank, so whitespace never reaches the server
                // as a path.
                var payload = new
                {
                    account_key = accountKey.Trim(),
                    name = name.Trim(),
                    profile_storage_path = string.IsNullOrWhiteSpace(profileStoragePath)
                        ? null
                        : profileStoragePath.Trim(),
                    is_active = isActive,
                    allow_publishing = true
                };

                string json =
                    JsonSerializer.Serialize(payload);

                using var content =
                    new StringContent(
                        json,
                        Encoding.UTF8,
                        "application/json");

                using var request =
                    CreateAuthenticatedRequest(
                        HttpMethod.Post,
                        "facebook-account-sync.php");

                request.Content = content;

                using var response =
                    await _http.SendAsync(request);

                return await DeserializeResponse<ApiFacebookAccountSyncResponse>(response);
            }
            catch (TaskCanceledException)
            {
                return new ApiFacebookAccountSyncResponse
                {
                    Success = false,
                    Error = "انتهت مهلة الاتصال بالسيرفر."
                };
            }
            catch (HttpRequestException ex)
            {
                return new ApiFacebookAccountSyncResponse
                {
                    Success = false,
                    Error = "تعذر الاتصال بالسيرفر.\n" + ex.Message
                };
            }
            catch (Exception ex)
            {
                return new ApiFacebookAccountSyncResponse
                {
                    Success = false,
                    Error = "حدث خطأ أثناء مزامنة حساب Facebook مع VPS:\n" + ex.Message
                };
            }
        }

        /// <summary>
        /// Posts one group to groups.php. It parses the body itself instead of using
        /// DeserializeResponse, which would throw on the 409 status before the body could be read;
        /// that is what lets the duplicate case below be recognized. A blank groupName falls back
        /// to groupId, and a blank groupUrl is sent as an empty string rather than null.
        /// </summary>
        public async Task<ApiFacebookGroupSyncResponse> SyncFacebookGroupAsync(
            string groupId,
            string groupName,
            string? groupUrl = null)
        {
            try
            {
                if (!ClientSession.IsLoggedIn)
                {
                    return new ApiFacebookGroupSyncResponse
                    {
                        Success = false,
                        Error = "غير مسجل الدخول."
                    };
                }

                if (string.IsNullOrWhiteSpace(groupId))
                {
                    return new ApiFacebookGroupSyncResponse
                    {
                        Success = false,
                        Error = "Group ID مطلوب."
                    };
                }

                // Falls back to the untrimmed groupId; the payload trims both, so the two end up
                // equal.
                if (string.IsNullOrWhiteSpace(groupName))
                {
                    groupName = groupId;
                }

                var payload = new
                {
                    group_id = groupId.Trim(),
                    group_name = groupName.Trim(),
                    group_url = string.IsNullOrWhiteSpace(groupUrl)
                        ? string.Empty
                        : groupUrl.Trim()
                };

                string json = JsonSerializer.Serialize(payload);

                using var content =
                    new StringContent(
                        json,
                        Encoding.UTF8,
                        "application/json");

                using var request =
                    CreateAuthenticatedRequest(
                        HttpMethod.Post,
                        "groups.php");

                request.Content = content;

                using var response =
                    await _http.SendAsync(request);

                // The body is read without checking the status, so any JSON reply, 409 included,
                // is parsed below.
                string body = await response.Content.ReadAsStringAsync();

                if (string.IsNullOrWhiteSpace(body))
                {
                    return new ApiFacebookGroupSyncResponse
                    {
                        Success = false,
                        Error = "السيرفر أعاد استجابة فارغة أثناء مزامنة الجروب."
                    };
                }

                // Malformed JSON throws here and is reported by the general catch at the end of
                // the method.
                var result = JsonSerializer.Deserialize<ApiFacebookGroupSyncResponse>(
                    body,
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

                if (result == null)
                {
                    return new ApiFacebookGroupSyncResponse
                    {
                        Success = false,
                        Error = "استجابة مزامنة الجروب غير صالحة."
                    };
                }

                // إذا كان الجروب موجودًا بالفعل على VPS، نعتبر المزامنة ناجحة حتى لا يظهر تحذير مزعج.
                if (!result.Success &&
                    response.StatusCode == System.Net.HttpStatusCode.Conflict &&
                    string.Equals(result.Error, "Group already exists", StringComparison.OrdinalIgnoreCase))
                {
                    // All three conditions must match: Success false, status 409, and Error equal
                    // to the exact text ignoring case. Any other conflict message stays a failure.
                    // GroupId is set from the trimmed input, so the caller receives an id in the
                    // duplicate case too.
                    result.Success = true;
                    result.Message = "الجروب موجود بالفعل على VPS.";
                    result.Error = null;
                    result.GroupId = groupId.Trim();
                }

                return result;
            }
            catch (TaskCanceledException)
            {
                return new ApiFacebookGroupSyncResponse
                {
                    Success = false,
                    Error = "انتهت مهلة الاتصال بالسيرفر."
                };
            }
            catch (HttpRequestException ex)
            {
                return new ApiFacebookGroupSyncResponse
                {
                    Success = false,
                    Error = "تعذر الاتصال بالسيرفر.\n" + ex.Message
                };
            }
            catch (Exception ex)
            {
                return new ApiFacebookGroupSyncResponse
                {
                    Success = false,
                    Error = "حدث خطأ أثناء مزامنة جروب Facebook مع VPS:\n" + ex.Message
                };
            }
        }
        /// <summary>
        /// Decides locally from ClientSession.User?.Plan whether to ask for an advertisement at
        /// all. A non-free plan, a missing user or a blank plan returns Success true with Enabled
        /// false and makes no network call, so the caller can treat that as nothing to show rather
        /// than as an error.
        /// </summary>
        public async Task<ApiPublisherAdvertisementResponse> GetPublisherAdvertisementAsync()
        {
            try
            {
                if (!ClientSession.IsLoggedIn)
                {
                    return new ApiPublisherAdvertisementResponse
                    {
                        Success = false,
                        Enabled = false,
                        Error = "غير مسجل الدخول."
                    };
                }

                // الإعلان مخصص للحسابات المجانية فقط.
                // حساب Trial لا يُعتبر مجانيًا هنا، فيتم تجاهل الإعلان في الواجهة.
                string currentPlan = ClientSession.User?.Plan?.Trim() ?? string.Empty;

                // For example, a plan of " Free " is trimmed and matched without regard to case,
                // so it requests the advertisement, while "trial" or "free trial" do not.
                if (!IsFreePlan(currentPlan))
                {
                    return new ApiPublisherAdvertisementResponse
                    {
                        Success = true,
                        Enabled = false,
                        Text = string.Empty,
                        Message = "الحساب الحالي ليس مجانيًا."
                    };
                }

                using var request =
                    CreateAuthenticatedRequest(
                        HttpMethod.Get,
                        "publisher-ad.php");

                using var response =
                    await _http.SendAsync(request);

                // Enabled is always overwritten after this point, so whatever the server sent for
                // it is ignored. It ends true only when Success is true and Text is non-blank.
                var result =
                    await DeserializeResponse<ApiPublisherAdvertisementResponse>(response);

                if (!result.Success ||
                    string.IsNullOrWhiteSpace(result.Text))
                {
                    // A successful reply with empty text is still returned as Success true, only
                    // with Enabled false.
                    result.Enabled = false;
                    return result;
                }

                result.Enabled = true;
                return result;
            }
            catch (TaskCanceledException)
            {
                // Every failure path, timeouts included, sets Enabled false explicitly, so a
                // caller may test Enabled alone.
                return new ApiPublisherAdvertisementResponse
                {
                    Success = false,
                    Enabled = false,
                    Error = "انتهت مهلة الاتصال بالسيرفر."
                };
            }
            catch (HttpRequestException ex)
            {
                return new ApiPublisherAdvertisementResponse
                {
                    Success = false,
                    Enabled = false,
                    Error = "تعذر الاتصال بالسيرفر.\n" + ex.Message
                };
            }
            catch (Exception ex)
            {
                return new ApiPublisherAdvertisementResponse
                {
                    Success = false,
                    Enabled = false,
                    Error = "حدث خطأ أثناء جلب إعلان النشر: \n" + ex.Message
                };
            }
        }

        /// <summary>
        /// Accepts only an exact match after trimming, ignoring case, against three spellings. A
        /// blank plan is never free, and partial matches such as "free trial" are not free.
        /// </summary>
        private static bool IsFreePlan(string plan)
        {
            if (string.IsNullOrWhiteSpace(plan))
            {
                return false;
            }

            // Trims again rather than relying on callers to have done so.
            string normalizedPlan = plan.Trim();

            return string.Equals(normalizedPlan, "free", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalizedPlan, "مجاني", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalizedPlan, "free plan", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Builds a relative request that is resolved against BaseAddress when sent. The Bearer
        /// header is added only when ClientSession.Token is non-blank; otherwise the request goes
        /// out without Authorization. The caller owns the returned message and disposes it.
        /// </summary>
        private HttpRequestMessage CreateAuthenticatedRequest(
            HttpMethod method,
            string endpoint)
        {
            var request = new HttpRequestMessage(
                method,
                endpoint);

            // Reads the token at build time, so a token changed by ClientSession.Set is used by
            // the next request created.
            if (!string.IsNullOrWhiteSpace(ClientSession.Token))
            {
                request.Headers.Authorization =
                    new AuthenticationHeaderValue(
                        "Bearer",
                        ClientSession.Token);
            }

            return request;
        }

        /// <summary>
        /// Shared by most wrappers. It checks, in order, for an empty body, a non-2xx status,
        /// malformed JSON and a null result, throws InvalidOperationException for each, and never
        /// returns null. Because the status check comes before parsing, a JSON error body sent
        /// with, say, a 400 is never parsed into T; the caller's catch shows it only as text inside
        /// the preview.
        /// </summary>
        private static async Task<T> DeserializeResponse<T>(
            HttpResponseMessage response)
        {
            string json =
                await response.Content.ReadAsStringAsync();

            // Empty is checked first, so a 204 or an empty 500 reports its status instead of a
            // parser error.
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new InvalidOperationException(
                    "السيرفر أعاد استجابة فارغة. " +
                    "HTTP " + ((int)response.StatusCode) +
                    " " + response.StatusCode);
            }

            if (!response.IsSuccessStatusCode)
            {
                // The same flattening as in GetQueueAsync: CR and LF become spaces, the text is
                // trimmed, and only the first 500 characters are kept.
                string preview = json
                    .Replace("\r", " ")
                    .Replace("\n", " ")
                    .Trim();

                if (preview.Length > 500)
                {
                    preview = preview.Substring(0, 500);
                }

                throw new InvalidOperationException(
                    "HTTP " + ((int)response.StatusCode) +
                    " " + response.StatusCode + "\n" +
                    "Response: " + preview);
            }

            try
            {
                // Reached only for 2xx replies with a non-blank body. Keys bind regardless of
                // case.
                var result =
                    JsonSerializer.Deserialize<T>(
                        json,
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });

                // Deserialize yields null only for a literal null body. That is turned into an
                // exception so the method's non-null return holds.
                if (result == null)
                {
                    throw new InvalidOperationException(
                        "استجابة السيرفر غير صالحة.");
                }

                return result;
            }
            catch (JsonException jsonEx)
            {
                // The JsonException is kept as the inner exception, but callers show only the
                // outer Message, which already includes the preview and the parser text.
                string preview = json
                    .Replace("\r", " ")
                    .Replace("\n", " ")
                    .Trim();

                if (preview.Length > 500)
                {
                    preview = preview.Substring(0, 500);
                }

                throw new InvalidOperationException(
                    "السيرفر أعاد محتوى غير JSON صالح.\n" +
                    "Response: " + preview + "\n" +
                    "JSON: " + jsonEx.Message,
                    jsonEx);
            }
        }

        /// <summary>
        /// Only calls ClientSession.Clear. No request is sent, so this method does not ask the
        /// server to end the token.
        /// </summary>
        public void Logout()
        {
            ClientSession.Clear();
        }
    }
}
