/*
 * Fetches official ruble rates from the central bank's daily XML feed and converts realization
 * records into rubles. GetRateAsync answers RUB directly; otherwise it checks an in-memory cache
 * and walks back up to 14 days until the feed lists the currency. ConvertFinanceToRublesAsync
 * picks each row's currency and operation date, requests one rate per distinct pair, and scales
 * rows through WbCurrencyConverter.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using SelmeBex.Domain.Profitability;
using SelmeBex.Domain.Marketplaces;
namespace SelmeBex.Services;
public sealed record CurrencyRate(string CurrencyCode,DateOnly RequestedDate,DateOnly EffectiveDate,decimal RublesPerUnit);
public sealed class CbrExchangeRateService:IDisposable
{
    /// <summary>
    /// Only these codes and RUB are accepted by GetRateAsync; any other normalized code throws
    /// NotSupportedException before any request.
    /// </summary>
    private static readonly HashSet<string> SupportedCodes=new(StringComparer.OrdinalIgnoreCase) { "BYN", "KGS", "KZT", "UZS", "CNY", "AMD", "USD", "EUR"};
    private readonly HttpClient _httpClient;private readonly bool _ownsClient;
    /// <summary>
    /// Holds successful lookups only, keyed by code and requested date, so a rate found on an
    /// earlier day is stored under the requested day.
    /// </summary>
    private readonly ConcurrentDictionary<string,CurrencyRate> _cache=new(StringComparer.OrdinalIgnoreCase);
    public CbrExchangeRateService(HttpClient? httpClient=null)
    {
        _ownsClient=httpClient is null;
        _httpClient=httpClient??new HttpClient{Timeout=TimeSpan.FromSeconds(30)};
    }
    public static bool RequiresConversion(string? currencyCode)=>!string.IsNullOrWhiteSpace(currencyCode)&&!string.Equals(currencyCode.Trim(),"RUB",StringComparison.OrdinalIgnoreCase);
    public async Task<CurrencyRate> GetRateAsync(string currencyCode,DateOnly date,CancellationToken cancellationToken)
    {
        var code=NormalizeCode(currencyCode);
        if(code=="RUB")return new CurrencyRate("RUB",date,date,1m);
        if(!SupportedCodes.Contains(code))throw new NotSupportedException("Валюта "+code+" не поддерживается автоматическим пересчётом. Поддерживаются BYN, KGS, KZT, UZS, CNY, AMD, USD и EUR.");
        var key=$"{code}:{date:yyyyMMdd}";
        if(_cache.TryGetValue(key,out var cached))return cached;
        Exception? lastError=null;
        // Offsets 0 through 14 mean up to 15 requests; a day whose feed lacks the code, or fails,
        // falls through to the previous day.
        for(var offset=0;offset<=14;offset++)
        {
            var attemptDate=date.AddDays(-offset);
            try
            {
                var rates=await LoadDailyRatesAsync(attemptDate,cancellationToken);
                if(rates.TryGetValue(code,out var official))
                {
                    var rate=new CurrencyRate(code,date,official.Date,official.Value);
                    _cache[key]=rate;
                    return rate;
                }
            }
            catch(Exception exception) when(!cancellationToken.IsCancellationRequested&&(exception is HttpRequestException or TaskCanceledException or FormatException))
            {
                // Only HTTP, timeout and format errors are retried; other types, such as XML parse
                // errors, or any error after the caller cancels, escape at once. The last retried
                // error becomes the inner exception.
                lastError=exception;
            }
        }
        throw new InvalidOperationException($"Не удалось получить официальный курс ЦБ для {code} на {date:dd.MM.yyyy} "+"и предыдущие 14 дней.",lastError);
    }
    private async Task<Dictionary<string,(DateOnly Date,decimal Value)>> LoadDailyRatesAsync(DateOnly date,CancellationToken cancellationToken)
    {
        var url=$"https://www.cbr.ru/scripts/XML_daily.asp?date_req={date:dd/MM/yyyy}";
        using var response=await _httpClient.GetAsync(url,cancellationToken);response.EnsureSuccessStatusCode();
        var raw=await response.Content.ReadAsByteArrayAsync(cancellationToken);
        // Latin-1 maps every byte to one char, so the ASCII codes, numbers and dates survive
        // whatever the source encoding; the declaration is rewritten to match the decoded string.
        var xmlText=Encoding.Latin1.GetString(raw)
            .Replace("encoding=\"windows-1251\"","encoding=\"utf-8\"",StringComparison.OrdinalIgnoreCase)
            .Replace("encoding='windows-1251'","encoding='utf-8'",StringComparison.OrdinalIgnoreCase);
        var document=XDocument.Parse(xmlText,LoadOptions.None);
        var root=document.Root??throw new FormatException("ЦБ вернул пустой XML с курсами.");
        // If the root Date attribute is missing or not dd.MM.yyyy, the requested date is used as
        // the effective date.
        var effective=ParseCbrDate(root.Attribute("Date")?.Value)??date;
        var rates=new Dictionary<string,(DateOnly,decimal)>(StringComparer.OrdinalIgnoreCase);
        foreach(var item in root.Elements("Valute"))
        {
            var charCode=item.Element("CharCode")?.Value.Trim();
            if(string.IsNullOrWhiteSpace(charCode))continue;
            // Items with a missing, unparseable or zero Nominal are skipped, which also prevents
            // division by zero below.
            if(!decimal.TryParse(item.Element("Nominal")?.Value,NumberStyles.Number,CultureInfo.InvariantCulture,out var nominal)||nominal==0)continue;
            // The decimal comma must become a point first: under invariant culture with
            // NumberStyles.Number, "12,34" would parse as 1234.
            var rawValue=item.Element("Value")?.Value?.Replace(',','.');
            if(!decimal.TryParse(rawValue,NumberStyles.Number,CultureInfo.InvariantCulture,out var value))continue;
            // Rates are per single unit: Nominal 100 and Value 12.34 give 0.1234 rubles. A
            // repeated CharCode overwrites the earlier entry.
            rates[charCode]=(effective,value/nominal);
        }
        return rates;
    }
    private static DateOnly? ParseCbrDate(string? value)=>DateOnly.TryParseExact(value,"dd.MM.yyyy",CultureInfo.InvariantCulture,DateTimeStyles.None,out var parsed)?parsed:null;
    private static string NormalizeCode(string? currencyCode)=>StoreCurrencyPolicy.Normalize(currencyCode);
    public async Task<IReadOnlyList<RealizationRecord>> ConvertFinanceToRublesAsync(IReadOnlyList<RealizationRecord> rows,string? fallbackCurrencyCode,DateOnly fallbackDate,CancellationToken cancellationToken)
    {
        var fallbackCode=StoreCurrencyPolicy.NormalizeOrDefault(fallbackCurrencyCode,"RUB");
        var prepared=rows.Select(row=>
        {
            var code=StoreCurrencyPolicy.IsSupported(row.CurrencyCode)?StoreCurrencyPolicy.Normalize(row.CurrencyCode):fallbackCode;
            return (Row:row,Code:code,Date:WbCurrencyConverter.ResolveOperationDate(row,fallbackDate));
        }).ToArray();
        var rates=new Dictionary<(string Code,DateOnly Date),CurrencyRate>();
        // Each distinct code and date pair is fetched once, sequentially, so ten rows in one
        // currency on one day cost one lookup; RUB pairs are never fetched.
        foreach(var item in prepared.Where(item=>RequiresConversion(item.Code)).Select(item=>(item.Code,item.Date)).Distinct())
            rates[item]=await GetRateAsync(item.Code,item.Date,cancellationToken);
        // Rows without a rate keep their amounts and are relabelled RUB with rate 1, recording
        // their resolved code as the source.
        return prepared.Select(item=>rates.TryGetValue((item.Code,item.Date),out var rate)?WbCurrencyConverter.ToRubles(item.Row,rate):item.Row with{CurrencyCode="RUB",SourceCurrencyCode=item.Code,CurrencyRate=1}).ToArray();
    }
    public void Dispose(){if(_ownsClient)_httpClient.Dispose();}

}
public static class WbCurrencyConverter
{
    public static RealizationRecord ToRubles(RealizationRecord row,CurrencyRate rate)
    {
        // Every listed monetary field is scaled by the same rubles-per-unit factor, e.g. 500 at
        // 0.1234 becomes 61.7; fields not listed keep their values.
        var multiplier=rate.RublesPerUnit;
        return row with
        {
            CurrencyCode="RUB",SourceCurrencyCode=rate.CurrencyCode,CurrencyRate=multiplier,
            RetailAmount=row.RetailAmount*multiplier,RetailPriceWithDisc=row.RetailPriceWithDisc*multiplier,
            WbReward=row.WbReward*multiplier,SalesCommission=row.SalesCommission*multiplier,
            DeliveryService=row.DeliveryService*multiplier,ForPay=row.ForPay*multiplier,
            AcquiringFee=row.AcquiringFee*multiplier,Deduction=row.Deduction*multiplier,
            Penalty=row.Penalty*multiplier,PaidStorage=row.PaidStorage*multiplier,
            PaidAcceptance=row.PaidAcceptance*multiplier,AdditionalPayment=row.AdditionalPayment*multiplier,
            CashbackAmount=row.CashbackAmount*multiplier,CashbackDiscount=row.CashbackDiscount*multiplier,
            CashbackCommissionChange=row.CashbackCommissionChange*multiplier,PaymentSchedule=row.PaymentSchedule*multiplier
        };
    }
    public static DateOnly ResolveOperationDate(RealizationRecord row,DateOnly fallback)
    {
        // The first field that parses wins, in this priority order; empty or unparseable fields
        // are skipped.
        foreach(var raw in new[]{row.ReportDate,row.SaleDate,row.CreateDate,row.DateTo})
        {
            if(DateOnly.TryParse(raw,CultureInfo.InvariantCulture,DateTimeStyles.AllowWhiteSpaces,out var date))return date;
            // Values with a time or offset reach this branch; DateTime keeps the clock time as
            // written, so the date isn't shifted to UTC.
            if(DateTimeOffset.TryParse(raw,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal,out var moment))return DateOnly.FromDateTime(moment.DateTime);
        }
        return fallback;
    }
}
