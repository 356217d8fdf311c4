/*
 * Result carries the success flag, the error text and the error code, and Result<T> adds the data
 * that goes back to the caller. Ok sets Success, while every Fail leaves it false. The data forms
 * of Fail take their error text from the data's own error field.
 */
using Newtonsoft.Json;
using POSServer.Interface;

namespace POSServer
{
    // Result of a command: success or failure, with the data that goes back to the caller.
    public class Result
    {
        public bool Success { get; set; }

        public string Error { get; set; } = string.Empty;

        public int ErrorCode { get; set; }

        /// <summary>
        /// On failure the description is Error, so an empty Error gives an empty description.
        /// </summary>
        public string Description => Success ? POSCode.Description(POSCode.Status.Success) : Error;

        public static Result Ok() => new Result { Success = true };

        public static Result<T> Ok<T>(T data) => new Result<T> { Success = true, _data = data };

        public static Result Fail(string error) => new Result { Error = error };

        public static Result<T> Fail<T>(string error) => new Result<T> { Error = error };

        public static Result<T> Fail<T>(T data) => Fail(data, 0);

        /// <summary>
        /// Any other data type gives empty error text, and Fail(data) passes code 0.
        /// </summary>
        public static Result<T> Fail<T>(T data, int code) => new Result<T>
        {
            _data = data,
            ErrorCode = code,
            Error = data switch
            {
                ErrorResponse e => e.error,
                BaseResponseDTO b => b.error,
                ValidationError v => v.msg,
                _ => string.Empty
            }
        };

        public override string ToString() => JsonConvert.SerializeObject(this);
    }

    public class Result<T> : Result
    {
        public T _data;
    }
}
