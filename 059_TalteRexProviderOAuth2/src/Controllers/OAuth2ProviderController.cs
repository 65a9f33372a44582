/*
 * Exposes the OAuth2 provider's HTTP endpoints, but holds none of the protocol logic itself. Each
 * endpoint takes the IUserContext stored in HttpContext.Items under "UserContext" and builds a
 * TalteRexComponentActionRequest that names an action and sometimes carries a request model. It
 * awaits RunAction on that request and turns the returned APIResult into a response: the raw data,
 * a redirect, or an ActionResult that the action produced. Login, Signup and Consent run two
 * actions in order, ParamsValidation and then their own. UserInfo is guarded by the bearer-token
 * filter OAuth2AuthorizeAttribute.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.OAuth2;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;
using TalteRex.Provider.OAuth2.Filters;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.Provider.OAuth2.Controllers;

[ApiController]
[Route("/OAuth2")]
public class OAuth2ProviderController : ControllerBase
{
    private readonly ILogger<OAuth2ProviderController> _logger;

    public OAuth2ProviderController(ILogger<OAuth2ProviderController> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns false, with a null out value, when the item is missing or is not an IUserContext.
    /// Each endpoint calls this before it runs any action.
    /// </summary>
    private bool TryGetUserContext(out IUserContext userContext)
    {
        if (HttpContext.Items.TryGetValue("UserContext", out var obj) && obj is IUserContext context)
        {
            userContext = context;
            return true;
        }

        userContext = null;
        return false;
    }

    /// <summary>
    /// The leading slash makes this an absolute route, so the discovery document is served at the
    /// site root and not under /OAuth2.
    /// </summary>
    [HttpGet("/.well-known/openid-configuration")]
    public async Task<OAuth2OpenIdConfiguration?> GetOpenIdConfiguration()
    {
        if (!TryGetUserContext(out var userContext))
        {
            return new APIResult()
            {
                Success = false,
                Message = "User context not available"
            }.Data as OAuth2OpenIdConfiguration;
        }

        var request = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().OAuth2().GetOpenIdConfiguration
        };

        var result = await userContext.RunAction(request);

        // If the action's Data is not an OAuth2OpenIdConfiguration, the cast yields null rather
        // than throwing.
        return result!.Data as OAuth2OpenIdConfiguration;
    }

    /// <summary>
    /// Uses the host's standard ASP.NET Core authorization, not the OAuth2Authorize bearer filter
    /// that UserInfo uses.
    /// </summary>
    [Authorize]
    [HttpGet("GetUserScopes")]
    public async Task<ActionResult> GetUserScopes([FromQuery] string scopes)
    {
        try
        {
            if (!TryGetUserContext(out var userContext))
            {
                return Ok(new APIResult()
                {
                    Success = false,
                    Message = "User context not available"
                });
            }

            // The request is built before scopes is checked, but it only runs when scopes is
            // non-blank.
            var request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().OAuth2().GetUserScopes,
                Data = new OAuth2ScopeRequestModel() { RequestedScopes = scopes }
            };

            string? response = "";
            // A blank or whitespace-only scopes query fails with an invalid_scopes body, still
            // sent with status 200.
            if (string.IsNullOrWhiteSpace(scopes))
            {
                return Ok(new OAuth2Error
                {
                    error = "invalid_scopes",
                    error_description = "Scopes can not be empty!"
                });
            }
            else
            {
                var result = await userContext.RunAction(request);
                // Data is expected to be a string. Anything else leaves response null, which
                // becomes "" below.
                response = result.Data as string;
            }

            // The result is wrapped as a one-entry dictionary, so the body has the shape
            // {"Scopes": "<value>"}.
            return Ok(new Dictionary<string, object>()
            {
                  { "Scopes", response ?? "" }
            });
        }
        catch (Exception ex)
        {
            // Any exception, including one thrown by RunAction, is reported as invalid_request
            // carrying the exception message, with status 200.
            return Ok(new OAuth2Error
            {
                error = "invalid_request",
                error_description = ex.Message
            });
        }

    }

    /// <summary>
    /// Has no authorization attribute and passes the action's APIResult through unchanged.
    /// </summary>
    [HttpGet("GetSupportedClaims")]
    public async Task<APIResult> GetSupportedClaims()
    {
        if (!TryGetUserContext(out var userContext))
        {
            return new APIResult()
            {
                Success = false,
                Message = "User context not available"
            };
        }

        var request = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().OAuth2().GetSupportedClaims
        };
        return await userContext.RunAction(request);
    }

    [HttpGet("Logout")]
    public async Task<APIResult> Logout()
    {
        try
        {
            // Logout only proceeds when the request carries a RefreshToken cookie. Without it, the
            // call falls through to the SOMETHING_WENT_WRONG result.
            if (HttpContext.Request.Cookies != null && HttpContext.Request.Cookies.Keys.Contains("RefreshToken"))
            {
                string? refreshToken = HttpContext.Request.Cookies["RefreshToken"];
                // Both cookies are removed before the user context is checked. The browser's
                // tokens are therefore cleared even if the logout action then cannot run.
                HttpContext.Response.Cookies.Delete("RefreshToken");
                HttpContext.Response.Cookies.Delete("AccessToken");

                if (!TryGetUserContext(out var userContext))
                {
                    return new APIResult()
                    {
                        Success = false,
                        Message = "User context not available"
                    };
                }

                // The logout request carries no data model.
                var logoutRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().OAuth2().Logout
                };
                return await userContext.RunAction(logoutRequest);
            }

            return ErrorCodes.Get().OAuth2().SOMETHING_WENT_WRONG.GetAPIResult("");
        }
        catch (TalteRexException e)
        {
            return e.GetAPIResult();
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    /// <summary>
    /// Runs the Authorize action and sends the browser wherever that action points.
    /// </summary>
    [HttpGet("Authorize")]
    public async Task<ActionResult> Authorize([FromQuery] OAuth2AuthorizationRequest parameters)
    {
        if (!TryGetUserContext(out var userContext))
        {
            return Ok(new APIResult()
            {
                Success = false,
                Message = "User context not available"
            });
        }

        var request = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().OAuth2().Authorize,
            Data = new OAuth2AuthorizationModel() { Request = parameters }
        };

        var result = await userContext.RunAction(request);
        // A string in Data takes precedence. AdditionalErrorInformation is used only when Data is
        // not a string, so an error target never overrides a success URL.
        string? response = result.Data as string ?? result.AdditionalErrorInformation;
        return Redirect(response ?? "");
    }

    /// <summary>
    /// Two steps: ParamsValidation checks the query parameters, then the Login action produces the
    /// response.
    /// </summary>
    [HttpGet("Login")]
    public async Task<ActionResult> Login([FromQuery] OAuth2AuthorizationRequest parameters)
    {
        if (!TryGetUserContext(out var userContext))
        {
            return Ok(new APIResult()
            {
                Success = false,
                Message = "User context not available"
            });
        }

        var paramsValidationRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().OAuth2().ParamsValidation,
            Data = new OAuth2AuthorizationModel() { Request = parameters }
        };

        var result = await userContext.RunAction(paramsValidationRequest);
        string? data = result.AdditionalErrorInformation;
        // The early redirect needs both a failed result and a non-blank target. A failure that
        // gives no target does not stop the flow, and the Login action still runs.
        if (!result.Success && !string.IsNullOrWhiteSpace(data))
        {
            return Redirect(data);
        }

        // A fresh OAuth2AuthorizationModel wraps the same parameters for the second action.
        var loginRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().OAuth2().Login,
            Data = new OAuth2AuthorizationModel() { Request = parameters }
        };

        var final_result = await userContext.RunAction(loginRequest);
        // The Login action is expected to return an ActionResult in Data. If it returns anything
        // else, the cast yields null.
        return final_result.Data as ActionResult;
    }

    /// <summary>
    /// Follows the same validate-then-run sequence as Login, but ends with the SignUp action.
    /// </summary>
    [HttpGet("Signup")]
    public async Task<ActionResult> Signup([FromQuery] OAuth2AuthorizationRequest parameters)
    {
        if (!TryGetUserContext(out var userContext))
        {
            return Ok(new APIResult()
            {
                Success = false,
                Message = "User context not available"
            });
        }

        var paramsValidationRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().OAuth2().ParamsValidation,
            Data = new OAuth2AuthorizationModel() { Request = parameters }
        };
        var result = await userContext.RunAction(paramsValidationRequest);
        string? data = result.AdditionalErrorInformation;
        if (!result.Success && !string.IsNullOrWhiteSpace(data))
        {
            return Redirect(data);
        }

        var signUpRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().OAuth2().SignUp,
            Data = new OAuth2AuthorizationModel() { Request = parameters }
        };

        var final_result = await userContext.RunAction(signUpRequest);
        return final_result.Data as ActionResult;
    }

    /// <summary>
    /// Follows the same validate-then-run sequence as Login, but ends with the Consent action.
    /// </summary>
    [HttpGet("Consent")]
    public async Task<ActionResult> Consent([FromQuery] OAuth2AuthorizationRequest parameters)
    {
        if (!TryGetUserContext(out var userContext))
        {
            return Ok(new APIResult()
            {
                Success = false,
                Message = "User context not available"
            });
        }

        var paramsValidationRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().OAuth2().ParamsValidation,
            Data = new OAuth2AuthorizationModel() { Request = parameters }
        };

        var result = await userContext.RunAction(paramsValidationRequest);
        string? data = result.AdditionalErrorInformation;
        if (!result.Success && !string.IsNullOrWhiteSpace(data))
        {
            return Redirect(data);
        }

        var consentRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().OAuth2().Consent,
            Data = new OAuth2AuthorizationModel() { Request = parameters }
        };

        var final_result = await userContext.RunAction(consentRequest);
        return final_result.Data as ActionResult;
    }

    /// <summary>
    /// Runs the Authenticate action and redirects to its result.
    /// </summary>
    [HttpGet("Authenticate")]
    public async Task<ActionResult> Authenticate([FromQuery] OAuth2AuthorizationRequest parameters)
    {
        try
        {
            if (!TryGetUserContext(out var userContext))
            {
                return Ok(new APIResult()
                {
                    Success = false,
                    Message = "User context not available"
                });
            }

            var request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().OAuth2().Authenticate,
                Data = new OAuth2AuthorizationModel() { Request = parameters }
            };

            var result = await userContext.RunAction(request);
            // The redirect target falls back in order: a string in Data, then
            // AdditionalErrorInformation, then "".
            string? response = result.Data as string ?? result.AdditionalErrorInformation ?? "";
            return Redirect(response);
        }
        catch (Exception ex)
        {
            // Any exception is returned as a 200 response whose body is just the exception
            // message.
            return Ok(ex.Message);
        }
    }

    /// <summary>
    /// Binds the request from form fields ([FromForm]), the usual encoding for OAuth2 token
    /// requests, not from JSON or the query string.
    /// </summary>
    [HttpPost("Token")]
    public async Task<ActionResult> Token([FromForm] OAuth2TokenRequest parameters)
    {
        if (!TryGetUserContext(out var userContext))
        {
            return Ok(new APIResult()
            {
                Success = false,
                Message = "User context not available"
            });
        }

        var request = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().OAuth2().Token,
            Data = new OAuth2TokenModel() { Request = parameters }
        };

        var result = await userContext.RunAction(request);
        // Data is returned with status 200 whether or not the result succeeded, so any error
        // detail has to be inside Data. A null result gives an empty OK.
        return Ok(result?.Data);
    }

    /// <summary>
    /// Runs only after OAuth2Authorize has verified the bearer token. The action request itself
    /// carries no data.
    /// </summary>
    [HttpGet("UserInfo")]
    [OAuth2Authorize]
    public async Task<ActionResult> UserInfo()
    {
        if (!TryGetUserContext(out var userContext))
        {
            return Ok(new APIResult()
            {
                Success = false,
                Message = "User context not available"
            });
        }

        var request = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().OAuth2().GetUserInfo
        };
        var result = await userContext.RunAction(request);
        return Ok(result.Data);
    }
}
