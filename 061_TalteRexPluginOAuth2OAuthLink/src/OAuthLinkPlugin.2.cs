using Microsoft.AspNetCore.Http;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.OAuth2;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using TalteRex.Plugin.OAuth2.OAuthLink.Extensions;

namespace TalteRex.Plugin.OAuth2.OAuthLink;

public partial class OAuthLinkPlugin(
    IHttpContextAccessor httpContextAccessor,
    ILogger<OAuthLinkPlugin> logger,
    IActionContextAccessor actionContextAccessor,
    IHWSEntitlements obrovikEntitlements,
    IComponentContext componentContext
        ) : TalteRexPluginBase, IOAuth2ProviderPlugin
{
    private const string Chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789!@#$%^&*()_-+=<>?";
    private readonly IHttpContextAccessor _httpContextAccessor = httpContextAccessor;
    private readonly ILogger<OAuthLinkPlugin> _logger = logger;
    private readonly IActionContextAccessor _actionContextAccessor = actionContextAccessor;
    private readonly IHWSEntitlements _obrovikEntitlements = obrovikEntitlements;
    private readonly IComponentContext _componentContext = componentContext;

    public override string GetCode()
    {
        return "OBROVIK_PLUGIN_OAUTH2_OAUTHLINK";
    }

    public override string GetProvider()
    {
        return "OBROVIK_PROVIDER_OAUTH2";
    }

    public override void Load()
    {
        Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    public override async Task<APIResult> TestConfiguration(Dictionary<string, object?> configs)
    {
        try
        {
            configs ??= [];
            string issuerKey = OBROVIKConfiguration.Get().Plugin().OAuthlinkPlugin().JwtTokenIssuer;
            string secretKeyKey = OBROVIKConfiguration.Get().Plugin().OAuthlinkPlugin().JwtTokenSecretKey;

            string? issuer = configs.GetValueOrDefault(issuerKey)?.ToString();
            string? secret = configs.GetValueOrDefault(secretKeyKey)?.ToString();

            bool hasIssuer = !string.IsNullOrWhiteSpace(issuer);
            bool hasSecret = !string.IsNullOrWhiteSpace(secret);

            if (hasIssuer && issuer!.Length < 3)
            {
                return ErrorCodes.Get().OAuthLink().ISSUER_TOO_SHORT.GetAPIResult();
            }

            if (hasSecret)
            {
                secret = secret!.Trim();
                int length = secret.Length;
                if (length < 16)
                {
                    return ErrorCodes.Get().OAuthLink().JWT_SECRET_KEY_TOO_SHORT.GetAPIResult();
                }
                if (length > 512)
                {
                    return ErrorCodes.Get().OAuthLink().JWT_SECRET_KEY_TOO_LARGE.GetAPIResult();
                }
                bool isPowerOfTwo = (length & (length - 1)) == 0;
                if (!isPowerOfTwo)
                {
                    return ErrorCodes.Get().OAuthLink().INVALID_JWT_SECRET_KEY_LENGTH.GetAPIResult();
                }
            }

            return SuccessCodes.Get().Core().CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult(ex.Message);
        }
    }

    public override APIResult SaveConfiguration(Dictionary<string, object?> configs)
    {
        configs ??= [];
        var pluginConfig = OBROVIKConfiguration.Get().Plugin().OAuthlinkPlugin();

        // Issuer: use incoming, else existing config, else default
        string issuerKey = pluginConfig.JwtTokenIssuer;
        string? issuerVal = configs.GetValueOrDefault(issuerKey)?.ToString();
        if (string.IsNullOrWhiteSpace(issuerVal))
        {
            issuerVal = _componentContext.Config.GetConfig(GetCode(), issuerKey)?.ToString();
        }
        issuerVal = string.IsNullOrWhiteSpace(issuerVal) ? pluginConfig.DefaultJwtTokenIssuer : issuerVal;
        _componentContext.Config.SetConfig(GetCode(), issuerKey, issuerVal);

        // Secret: use incoming, else existing secret, else generated 32-char random
        string secretKey = pluginConfig.JwtTokenSecretKey;
        string? secretVal = configs.GetValueOrDefault(secretKey)?.ToString();
        if (string.IsNullOrWhiteSpace(secretVal))
        {
            secretVal = _componentContext.Config.GetSecret(GetCode(), secretKey)?.ToString();
        }
        secretVal = string.IsNullOrWhiteSpace(secretVal) ? GenerateRandomSecret(32) : secretVal;
        _componentContext.Config.SetSecret(GetCode(), secretKey, secretVal);

        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    public Task<APIResult> GetSettings()
    {
        // Read existing provider-level configuration for the OAuth 2.0 provider
        string displayName = "";
        string logo = "";
        try
        {
            displayName = _componentContext.Config.GetConfig("OBROVIK_PROVIDER_OAUTH2", "OBROVIK_PROVIDER_OAUTH2_DISPLAY_NAME")?.ToString() ?? "";
            logo = _componentContext.Config.GetConfig("OBROVIK_PROVIDER_OAUTH2", "OBROVIK_PROVIDER_OAUTH2_LOGO")?.ToString() ?? "";
        }
        catch (UnauthorizedAccessException)
        {
            // Callers without access keep the defaults below
        }

        // Provide safe defaults if missing
        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = "Dorravel Workspace";
        }
        if (string.IsNullOrWhiteSpace(logo) || IsLegacyDefaultLogo(logo))
        {
            logo = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAIAAAACACAYAAADDPmHLAAAACXBIWXMAAAIVAAACFQEa0KbfAAAAGXRFWHRTb2Z0d2FyZQB3d3cuaW5rc2NhcGUub3Jnm+48GgAAEOFJREFUeJztnXlwVMedx7+/fm8OIQ5JgG4ZAxIgLMAcAWSwwcFVMTZJ1rWgPSrZVOyNYZ3YYIOEOGwsG9sCe0nWRxKytmvLqWw5kGzVJsHe1HqT+AAEFoeBcEkWYBAYg+ULLGlmXv/2DxAeSXO8N/PU80YzH6lLo3n9+v3m/X7z6193v+4mZkaa1EUkWoA0iSVtAClO2gBSnLQBpDhpA0hx0gaQ4qQNIMVJG0CKkzaAFCdtACmOrvqCRESF1z06jxnThZCdDLGz9eS6HarlcAJly/2TNYgbCGiXrDUc24RW1TKQyrGAkpKHyyTo1yBM7naAsY+JVp39oO6PyoRJIGMeNO4UROsBvjHo7QAI/+ER2rL3nsZlVbIoM4CSkrocicBeEEZEyPY/kozl5049eViJUIoZU+2fIaTYAGBOhGxvFgzWbvvzOgRUyKQsBjDI/yATj2CE+pFglmCWt5Okg4Ula1/JG7UmT5Vsfc34GpSNW2FsFVLsRGTlA8Ccs5/Je1XIBagMAplvBzO+SjIoMYBrSQDyu7qfjxWUrKkuK3vAo0xGm5mwDHnjVhgvSGn8FcBCEAgERE2Cv6tKRmUGQOAiQOKrxL1SD58wBDA2XuoYcLigeOVCVXLaQcUPMXBstVzndxnNINwHgsuU4q8mIoxRJauyVoBkKUAhDvQKQXq9MQrA1oLi2l2S8dD51nrHthimLYbr8iD5fR7AjxJQEEdRGbYJFQWF/QDB7j8ogRHNM1zNM0OQfKewZOWL+fnVmerkNse4lYFbL2XJQyywGUQFoCtf5ZiTItQaQDd3L4OSmR8JhiTJxj2syddp2mKXOtkjM7YWkwDxOoAxUV28w1BmAFfU/pXSQ3qDXqlHoHg1EXBz3rnMf1Ile3TkPQDMBatmYwFFKGwFGCFcfy83j1DVQWh/gG8rkz0KBCq0EuQ5yQCUBYHcO7i7dsRCIdfyE1AUr0xplI4FcNAfq72PIfM7ZyDLgXW7WdQZAEtz2UK8ipYz4QiYF8dBYgOOqAK65zL9tsNupGkc5i0UegAbYoCg/I7Tv8MUaxb1MUDQa/NKdJy6+w2KqwAriuQo2R1kFEn67QccFwSGVqrjQ4B0EBid0EGgLc1BR2BasjDeIlFOJAExgIlbxWH/cS5xajBRn9JhVYBjY/x+i4P6AZK4OkgHgWYwEQNE1amDlB5MOgg0AYeOAaLfD4fdsXgx4y3642ighLTwuZJQ6UlaDSieGRRCsRzhWMQzk9BIHIjSVoBV59+jAPtksZsk/fYDyoNAm5QeS1F9iRUDcJLcUGoAPfoBwt4IcwPHSYvDvIW6foCIcxD7QXXgMMWaJYH9ADEo3YF6T3bUxwCW+n6SROMCSFYXoLAKMDcWkDRKDyYdBJohjhigl+Pgq9NskxCHia3OACTAZGFIuBfxxhB9jMMUaxaFo4GG7WVOvPmdbPbRPzNRac9j5icNRNdcqLIkcycEDvo0fhV33GT6ak5D+SJRNsGujMLz7BdHQcjt6y9fKF9DRAADngCt91/8bLuRO4Rhnx9Q5k+SzgAIWsuwwm9+PmBg6TcSLctVcl07jtwlCnL2+6eXZUHQ9RFzO6zmcs70qui0Zw4e+2ZJ6QNFAwaW3hg9u1q0c203ev7wbp443/YmEKG+Mzc5NO0BgtH0jH25xVVZbvfwOYmWJRJkyAz3juNzOGfgcd/scsm6Ni7WomwVLALONgCi89k5s5sHD50xK9GiWIHaLo3x/L4x4J88+k3j+mEzYXbtgATgVAMIeDJKduQV/c1kEp6kUv41mHXX3uY5WsuHzf455R2saxUWzk5dD0DCfSSv+C72eItvSdrGdRDi00ulnt81ykBF8duBMYVTADKzvlEqGgB9Nihr0ns5uV+fDVAyBafRYQj94JmbtZMfn/bNLT/GHteURIvUhSNutMuVvbNo1BJ/du68W/qd8oOgL9pLvH/YO9l16Mx2MD6JlFWVTAn1AETiZE7+grbMQWWViZRDKQzSj7bO0k9e+Kjz1vENMtMzM0Sufm8A7ZmDx+7OyZ0/k4R2fYJkSCwdvlzP6/tzjdKCnb5JJWNANDQRYig3AE0f+G5uSVW+y5Xt6Da9KrTmc5UZpy9+6rtl3G5jyIDpV9/2q7q+MgMgXW8aMvSWo4OzJqcV35NOf5b7fw9ON64bvsc/fVQhAztVXVpZwFU04v6qQVlT3kevp0MTymcALiVaiC60Dy5M9G7b/5+uAfQ9VddUumMIAIyvfHuKkNomEIf0BBThPytEPpP2MBkrDu6c/RciiIrpO+YT0TMAQnbdxh+RUYhX3WAAvzY0ufbg9pvej/tyFlBuAF1UVL7zTUj6MQijuwmE8P9ZIcyZbQR6bOx1Z57fsmVRtwGbadP2uPy67z4GHgcwyB4pepfQsywG3mBQ7YGGGXvivkwMJMwAgCs3vVNvv49BdQCGAH1mAAEAL7sDvjWNjXMvRjpvyuzthUZA1DNwbdOGPjEAwiGS/Ni+XZVb4y4+DhJqAF1MmLkrjzmwHoS7qVtcEr8BEPBnFrT0wI7Kg1bOn1jZcBuYnwMwzl4D4BZmrD2wu/JVdsAcGEcYQBcTKhvKSRqbmHD7lXfiMoBWYlp9YHflL2O90V3VAkJUC5alAS6B8K9fZn/yVNNr8ztjL8te1O0atto/QxJ+CgKTxEutHte/c5idsSbMeOcugJ4G0ehQx6PQweCnvQFvfWPj1C/jFBsAMGnmrmIiuYkZi2I43WCIF3W37+G9b918IVymiqrDbu/loQtBGAohX2r8XYEtskdDmQEUr/HtAxD8JM8hCLn0zOPeP4XKX3bH6x7vx4MfANEaXI0PosHAfwspHzqwe3aLDSL3YmJlw210tVowecobLPBQpOqHCDTtjvN/z+D1uLI9DgB+sXFbwQ/iFtgESgyACFS0yudD6I6n30ghV5xd7z0V6tzyGbuH6hR4BMAPAWhhLtFE4GUHGma9ZpPIYTFXLfBxZlp7IEqAN2X++XlC8AYAU3sc2te4LV/JiKEaA6iDKOr0RXouvJ0Jz/rd7vUfrQvdMTNh5q6JTMYmYswLevtzAI95Ap5nGxunKus+BcJWC20grnP5PT+LJM+UOz4cLwiPAuGqFNrfuC1vcuhj9qLMAIo7Os1MDDjDzGvO1HtfCZdhwoydC0hgIYNb2XA9d2j31z60UVTLTJy+4xYQvk1E5wyBlw/tqGwLl3f6N86WsKatZeJ7EN6bIZUNoIu/QNDS00+4D/SZUAq56fYzOT6h14CwFIA3+hnqDEDhEjGWcs+FwXtKVna+LA3fmtZnBkXsvHEqVyP7f4HmehTgrETLEwqVO4daTToR36vprmMjajuXUlUkl+ksqA5i2oIPF3kv5xwF+CdOVT6gdNewmFMOM/+keGTnuyNqO2YrkzdGpi/46Lap757bC2ALgJGJlica6p4HiPt8ngzGWyNqOn7l0wMPnXtyYNhOlUQw+c4LN5KQPybC3GvfK7LwuRPUIeuALWMsQQC+4wloE6kKU3hLH0w5joFp37owW+j8fwC5ex6L/LGDDgZZisKdY53xVLBVGJh43agOxzxIygI1ILhDzvMTkRL1TqR250h1VYDNLk76ZY69JcYOC1wXVWlmP7+VasMGkq0KuIYQ5JxWAZlw2ha0KhXGAw6aGWQNlg6S3dQqYdztT0T642rhdlcBxPH3C4za4J8EAC0rXe/FUw6bUhh1+2MqrwIcskqYdYg4ZtlL6/1TQXhGgOcCQOkGXwOkWNG8St8eU4HCYiztnGdwktcDcMTBlNCUbWwvZoiHQdRzMGYmEb9dVh/4DTRjVVO1x9qTuYLMrnp/hV6BntWdU+zDOfWoRQhkWvay5zBYtnfUAmIZMWWELRK8CIb4Vlm9/3kfXE+cqo04gTPozOBGPGB6H5Rr2Xq4/P4YA9jdCgBxVA9wax300wM672ZGHUD5Jkv2AFjuhv/usnraEOjU/+3EOnREPKNXDUCOC/bCoXAwyN4kouxAM/rpzgWnMzoPMGMzALPKDyabGPUut3F4zJPGP1Jd+HslicA9k7CQQpyvimQYDAqdwlC2wXfDyKc7tjH49wyU2yD4SBD/qswdOFBWb4R+gkeI8L16vRLM9RYqImlbAT39Z+mm9hJp0HoIfIf65hbeQMxbyp4K/ImYlx9f7drfdSBsMzBkr16EyWEJIGlbAV03LP8ZZGbI9h+RoLUABtp8lV4Q8HUQ7Rn7VOC3AaGveH8lPojUEdQ92Itc8Fcv1VlDErcCIEZu7FwygPhREOUp/gYJBhZpMjB/TD02egVF1pmVMWE7F5w1gUIPYK+GeLjrb4l4XvScfcpAMB7zFboPuc752wD0GKCy2r6nq7/9MQi0GSaj19h7opBeUeErcn8CwvnuAV6PADBUoBgiSdEfDcBSlM/Rk8NgN432FXt9EHQ6ooJDtgxCJEU49KHQ6P0AscK2R6NBZetc0lnkdrMQzaHa9t37BxAxqcKhHsBk6muRYzEWDXn+Am0YBP01shWnmAdIOu3HAWuU5SvUr4fAvkTLEg11VQDbmxwPIdNX4BoPDbsTLUokkrYVYAOtYDxOQD2APplODoLHl++aLHU09En5NqAwBjAR2VtJsXOZCBt0cpc317ofaVrpXpWV7R7HwGIA9s81ILgC+a4Z0kPK1v6zQtKOBsaAn4FfSAqUNtW4a4/W4IuuA433wt9c6/qFx+MaB/AGAHYv4UKBYXqlzKBdNpcbN8nbCrB27TdI0JSWGs/iE9WZYaeTH3oQbU217lqpyQkA2bt6FwGBofoMI1Nsh4OiWIVTwxLxmXk3M6pbVnrfsnLW+9WeJgBVZRv9M2FgEwDbJqEY2dosEtQgvjCmwwExmFOnh8fLKQCPtNR4f8lxXLmpxtVAwKzSemMhMTYCfL0dwgWGiJlCQ6P+qTEJgMuOMmMl4RZoM23MXKt5vWNbqr2vxKP8Lhjgplpt62WfdgMTanFlWZq4kQPFtECOdhhAux3lxUp/MQAfmJ9lV8foEzUZG5rutz2IQ+s6fNlUq28gtz4awLOItDegSeQAMck/TD/JRLYYVSwkuwFIgLZKwriWmoylJ5ZlfdrXFzy2HBePr9KXQpMTQNgWb3nspfLAcHGBgY/tkM8qSWsA5OPDkNqUlmpP1ckV3hOqr3+8xn3keK2+gEB3gnEknrLYLUYH8t2fM+GsXfKZJRkN4DAzqpofH7gk3ilddnBslfZak1+vIKbvATgfazms88hAngYQTtkoXlSSyQDOgPj7RwtyJhzdnJPQFbZ7wusgj63WXnH79FJi1AFR5hGEK0cXhf58PRM6TtssYliULRU7bknbJwTEsljSJQa/oGty/aEXhjtmd49IjHoCI3Thrwfo7xBDxyUxGo+t1r/WB6L1Ql1XMLFVd+0H0/MBn3vU0Z8PrU0W5QNAyxqcOr7K9Q8AVzJgfcIpcd8MToVAmQGwpBcsZP8vSFlxZHP2/U0vO2sxKCscX+Xa1bxKv5mJqgAyrVRmEXalVLtRul/A+MVtLzHh7ghZdjJR9dGfZcc2TdvBlD0Hj/gi8CMmrEXEqpBfveI91KDUAIhA5UvaljGjFkDuV0d4H4OePLY557dO2EWjLyl/CkMNGOsA/gG6LxvrB+Gn7k695tA6+FTJk5AdQ8oegEcPXKwgKXIA4+Thnw9vUi5EgqmoQ47fZSyA4CIp+bxg1x+PrUGrajkctWVMGvUkUz9Amj4gbQApTtoAUpy0AaQ4aQNIcdIGkOKkDSDFSRtAipM2gBQnbQApzv8DbecMDkmQRo0AAAAASUVORK5CYII=";
            try
            {
                _componentContext.Config.SetConfig("OBROVIK_PROVIDER_OAUTH2", "OBROVIK_PROVIDER_OAUTH2_LOGO", logo);
            }
            catch (UnauthorizedAccessException)
            {
                // Callers without access cannot persist; continue with the returned default logo
            }
        }

        var data = new Dictionary<string, object?>
        {
            { "OBROVIK_PROVIDER_OAUTH2_DISPLAY_NAME", displayName },
            { "OBROVIK_PROVIDER_OAUTH2_LOGO", logo }
        };
        return Task.FromResult(SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(data: data));
    }
}
