using System;
using NLog;

namespace Nordetia.Core.Services.Api
{
    /// <summary>
    /// Get-запрос к nominatim.openstreetmap.org
    /// </summary>
    public class NominatimSearchRequest : HttpGetRequestBuilderBase
    {
        private static ILogger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// HTTP-адрес сервиса
        /// </summary>
        private static readonly string Server = "https://nominatim.openstreetmap.org/search";

        /// <summary>
        /// Строка поиска
        /// </summary>
        public string Query { get; set; }

        /// <summary>
        /// Формат результата
        /// </summary>
        public string Format { get; set; }

        /// <summary>
        /// Включить ли в выдачу подробности адреса.
        /// 1 - включить
        /// 0 - не включать
        /// </summary>
        public int AddressDetails { get; set; }

        /// <summary>
        /// Адрес электронной почты запрашивающего.
        /// Используется для идентификации запроса и защиты от блокировки (вследствие злоупотреблений со стороны запрашивающего).
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Максимальное количество выдаваемых записей
        /// </summary>
        public int Limit { get; set; }

        /// <summary>
        /// Флаг исключения дублей
        /// 1 - исключить 
        /// 0 - не исключать
        /// </summary>
        public int DeDupe { get; set; }

        /// <summary>
        /// Строит URL запроса
        /// </summary>
        protected override void BuildUrl()
        {
            // An empty search string is rejected before any parameter is added, so no URL is built
            // without a query.
            if (string.IsNullOrEmpty(Query))
            {
                throw new ArgumentException("Query can not be null or empty");
            }
            // Parameters are added in a fixed order, which sets their order in the built URL.
            AddParameter("q", Query);
            AddParameter("format", Format);
            // Numeric options are always sent, so an unset Limit, DeDupe or AddressDetails goes
            // out as 0, not omitted.
            AddParameter("limit", Limit);
            AddParameter("dedupe", DeDupe);
            AddParameter("addressdetails", AddressDetails);
        }
    }
}
