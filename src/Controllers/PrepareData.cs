/*
 * Turns a Result into the HTTP response. The runtime type of the result picks the status code, and
 * the payload is serialized to JSON with Newtonsoft, written to the response and logged at debug
 * level. Typed payloads map to 200, 400, 422 or 503. An exception while building the body becomes
 * a 503 ErrorResponse that carries the exception message.
 */
using Microsoft.AspNetCore.Http;
using Serilog;
using System.Net;
using Newtonsoft.Json;
using static POSServer.Interface.POSCode;

namespace POSServer.Controllers
{
    public static class PrepareData
    {
        /// <summary>
        /// Returns true when the body was built from res, and false only when building it threw; in
        /// both cases a JSON body is written before returning.
        /// </summary>
        public static async Task<bool> SetResponse(Result res, HttpContext context)
        {
            bool setResponse = true;
            // Set before the switch so that every branch, including the exception path, answers as
            // JSON.
            context.Response.ContentType = "application/json";
            string jsonResult = string.Empty;

            try
            {
                // Type patterns are tested in order, and the plain Result case sits after the
                // generic ones, so it only catches results that no typed case matched.
                switch (res)
                {
                    case Result<BaseResponseDTO> result:
                        context.Response.StatusCode = (int)HttpStatusCode.OK;
                        jsonResult = JsonConvert.SerializeObject(result._data);
                        break;

                    case Result<ResponseDTO> response:
                        context.Response.StatusCode = (int)HttpStatusCode.OK;
                        jsonResult = JsonConvert.SerializeObject(response._data);
                        break;

                    case Result<Merchants> response:
                        context.Response.StatusCode = (int)HttpStatusCode.OK;
                        jsonResult = JsonConvert.SerializeObject(response._data);
                        break;

                    case Result<HTTPValidationError> response:
                        context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                        jsonResult = JsonConvert.SerializeObject(response._data);
                        break;

                    case Result<ValidationError> response:
                        context.Response.StatusCode = (int)HttpStatusCode.UnprocessableEntity;
                        jsonResult = JsonConvert.SerializeObject(response._data);
                        break;

                    case Result<ErrorResponse> response:
                        context.Response.StatusCode = (int)HttpStatusCode.ServiceUnavailable;
                        jsonResult = JsonConvert.SerializeObject(response._data);
                        break;

                    case Result response:
                        // A plain Result has no payload object, so one is built from its fields:
                        // on success a BaseResponseDTO with Description as msg (200), otherwise an
                        // ErrorResponse with ErrorCode and Error (404).
                        if (response.Success)
                        {
                            BaseResponseDTO _data = new()
                            {
                                success = true,
                                msg = response.Description,
                            };
                            context.Response.StatusCode = (int)HttpStatusCode.OK;
                            jsonResult = JsonConvert.SerializeObject(_data);
                        }
                        else
                        {
                            ErrorResponse _data = new()
                            {
                                success = false,
                                code = response.ErrorCode,
                                error = response.Error,
                            };
                            context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                            jsonResult = JsonConvert.SerializeObject(_data);
                        }
                        break;

                    // Because res is typed Result, any non-null value matches the case above, so
                    // this branch is reached only with null; the status code is then left
                    // unchanged and the serialized null becomes the body.
                    default:
                        if (res != null) context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
                        jsonResult = JsonConvert.SerializeObject(res);
                        break;

                }
            }
            catch (Exception ex)
            {
                Log.Fatal(ex.Message ?? "");
                context.Response.StatusCode = (int)HttpStatusCode.ServiceUnavailable;
                ErrorResponse _data = new()
                {
                    success = false,
                    code = Code(Status.Exception),
                    error = Description(Status.Exception, "en") + " => " + ex.Message,
                };
                jsonResult = JsonConvert.SerializeObject(_data);
                // Tells the caller that the intended response could not be produced, although the
                // 503 error body is still sent below.
                setResponse = false;
            }
            // Ensures the client never receives an empty body.
            if (string.IsNullOrEmpty(jsonResult))
            {
                jsonResult = "{}";
            }
            await context.Response.WriteAsync(jsonResult);
            // Logs the final status together with the full body that was sent.
            Log.Debug($"Return: StatusCode {context.Response.StatusCode}; Content > {jsonResult}");

            return setResponse;
        }
    }
}
