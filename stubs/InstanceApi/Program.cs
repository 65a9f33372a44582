/*
 * Stand-in server for the instance API at OBROVIK_API_BASE_URL and for the outside services that
 * the LLM plugin and the speech apps reach through their URL settings; each file serves one of them:
 *   HostedEmail.cs           /api/v1/hes/...          hosted email
 *   HostedObjectStorage.cs   /api/v1/hos/...          hosted object storage
 *   Llm.cs                   /api/v1/llm/chat, /api/v1/instance/scoped-tokens, /api/v1/instance/llm/sub-limits
 *   Speech.cs                /tts, /v1/audio/transcriptions, /v1/models
 * The address comes from --urls or ASPNETCORE_URLS.
 */
var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();
app.MapHostedEmail();
app.MapHostedObjectStorage();
app.MapLlm();
app.MapSpeech();
app.Run();
