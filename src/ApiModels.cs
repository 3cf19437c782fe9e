/*
 * Defines the shapes exchanged with the menu API: product rows read from list responses, a result
 * wrapper whose factories set Ok together with either Data or Error, and an error type that
 * carries an HTTP status and a message. Callers check Ok before reading Data and format Error
 * through its ToString.
 */
using System;

namespace ATHENA.Integration
{
    /// <summary>
    /// ListProducts/ GetProduct endpoint'inden dönen satır.
    /// </summary>
    public class ProductRow
    {
        public long ID { get; set; }
        public long MENU_ID { get; set; }
        public string URUN_ADI { get; set; }
        public decimal FIYAT { get; set; }
        public string KATEGORI { get; set; }
        public string RESIM_YOL { get; set; }
        public DateTime? EKLEME_TARIHI { get; set; }
        public DateTime? GUNCELLEME_TARIHI { get; set; }

        // ToString için display
        public override string ToString() => string.Format("{0} - {1:C2}", URUN_ADI, FIYAT);
    }

    /// <summary>
    /// API'den dönen standart bir API result.
    /// </summary>
    public sealed class ApiResult<T>
    {
        public bool Ok { get; private set; }
        public T Data { get; private set; }
        public ApiError Error { get; private set; }

        /// <summary>
        /// The private constructor forces creation through Success or Fail, so Ok is true exactly
        /// when the result was built by Success.
        /// </summary>
        private ApiResult() { }

        public static ApiResult<T> Success(T data) => new ApiResult<T> { Ok = true, Data = data };
        public static ApiResult<T> Fail(ApiError error) => new ApiResult<T> { Ok = false, Error = error };
        public static ApiResult<T> Fail(int code, string message) => new ApiResult<T> { Ok = false, Error = new ApiError(code, message) };
    }

    /// <summary>
    /// API hata bilgisi.
    /// </summary>
    public sealed class ApiError
    {
        public int StatusCode { get; private set; }
        public string Message { get; private set; }

        public ApiError(int statusCode, string message)
        {
            StatusCode = statusCode;
            // A null message becomes an empty string, so ToString and callers that concatenate the
            // error never see null.
            Message = message ?? "";
        }

        /// <summary>
        /// Status 0 marks errors raised without an HTTP response, so they print only the message;
        /// (404, "yok") prints "[HTTP 404] yok", while (0, "Token hatası: x") prints just the text.
        /// </summary>
        public override string ToString() => StatusCode > 0 ? string.Format("[HTTP {0}] {1}", StatusCode, Message) : Message;
    }
}
