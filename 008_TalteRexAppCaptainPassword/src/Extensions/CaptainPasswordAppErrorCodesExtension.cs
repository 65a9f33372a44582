/*
 * Groups this app's error descriptors as readonly instance fields of one class, each built with
 * the same three settings: a Code, an identical Message and the fixed Type "CaptainPassword".
 * Callers reach them through the CaptainPasswordApp() extension on ErrorCodes, which ignores its
 * receiver and returns a fresh instance on every call. As a result, all fifteen ErrorCode objects
 * are built again each time, and two calls never share the same objects.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Captain.Password.Extensions;

/// <summary>
/// Holds nothing but its descriptors, all initialised inline, so constructing an instance builds
/// every one of them at once; readonly keeps the fields from being reassigned afterwards.
/// </summary>
public class CaptainPasswordAppErrorCodes
{
  /// <summary>
  /// Every entry repeats its field name as both Code and Message; keeping the three in step avoids
  /// a descriptor whose name and text disagree.
  /// </summary>
  public readonly ErrorCode OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_REQUEST_DATA = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_REQUEST_DATA",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_REQUEST_DATA",
    Type = "CaptainPassword",
  };
  public readonly ErrorCode OBROVIK_APP_CAPTAIN_PASSWORD_NOT_SET_UP = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_NOT_SET_UP",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_NOT_SET_UP",
    Type = "CaptainPassword",
  };
  public readonly ErrorCode OBROVIK_APP_CAPTAIN_PASSWORD_ALREADY_SET_UP = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_ALREADY_SET_UP",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_ALREADY_SET_UP",
    Type = "CaptainPassword",
  };
  // Conflict-shaped (409): optimistic concurrency revision mismatch — not an OBROVIKException.
  public readonly ErrorCode OBROVIK_APP_CAPTAIN_PASSWORD_REVISION_CONFLICT = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_REVISION_CONFLICT",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_REVISION_CONFLICT",
    Type = "CaptainPassword",
  };
  // Conflict-shaped (409): keys-revision optimistic concurrency mismatch on accept-keys.
  public readonly ErrorCode OBROVIK_APP_CAPTAIN_PASSWORD_KEYS_REVISION_CONFLICT = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_KEYS_REVISION_CONFLICT",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_KEYS_REVISION_CONFLICT",
    Type = "CaptainPassword",
  };
  public readonly ErrorCode OBROVIK_APP_CAPTAIN_PASSWORD_KEY_VERSION_STALE = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_KEY_VERSION_STALE",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_KEY_VERSION_STALE",
    Type = "CaptainPassword",
  };
  public readonly ErrorCode OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_CIPHERTEXT = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_CIPHERTEXT",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_CIPHERTEXT",
    Type = "CaptainPassword",
  };
  public readonly ErrorCode OBROVIK_APP_CAPTAIN_PASSWORD_ITEM_TOO_LARGE = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_ITEM_TOO_LARGE",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_ITEM_TOO_LARGE",
    Type = "CaptainPassword",
  };
  // Conflict-shaped (409): tombstone cap reached — not an OBROVIKException.
  public readonly ErrorCode OBROVIK_APP_CAPTAIN_PASSWORD_LIMIT_REACHED = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_LIMIT_REACHED",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_LIMIT_REACHED",
    Type = "CaptainPassword",
  };
  public readonly ErrorCode OBROVIK_APP_CAPTAIN_PASSWORD_NOT_FOUND = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_NOT_FOUND",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_NOT_FOUND",
    Type = "CaptainPassword",
  };
  public readonly ErrorCode OBROVIK_APP_CAPTAIN_PASSWORD_FORBIDDEN_ROLE = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_FORBIDDEN_ROLE",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_FORBIDDEN_ROLE",
    Type = "CaptainPassword",
  };
  public readonly ErrorCode OBROVIK_APP_CAPTAIN_PASSWORD_MEMBER_NOT_SET_UP = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_MEMBER_NOT_SET_UP",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_MEMBER_NOT_SET_UP",
    Type = "CaptainPassword",
  };
  public readonly ErrorCode OBROVIK_APP_CAPTAIN_PASSWORD_LAST_OWNER = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_LAST_OWNER",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_LAST_OWNER",
    Type = "CaptainPassword",
  };
  public readonly ErrorCode OBROVIK_APP_CAPTAIN_PASSWORD_PERSONAL_VAULT = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_PERSONAL_VAULT",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_PERSONAL_VAULT",
    Type = "CaptainPassword",
  };
  /// <summary>
  /// Last descriptor. A new code goes after it as another readonly field with Code and Message
  /// equal to its name and Type set to CaptainPassword.
  /// </summary>
  public readonly ErrorCode OBROVIK_APP_CAPTAIN_PASSWORD_ALREADY_A_MEMBER = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_ALREADY_A_MEMBER",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_ALREADY_A_MEMBER",
    Type = "CaptainPassword",
  };
}

/// <summary>
/// Static holder for the single extension method that exposes the descriptors above.
/// </summary>
public static class CaptainPasswordAppErrorCodeExtension
{
  /// <summary>
  /// The ErrorCodes argument is discarded, so the result never depends on it. Each call allocates a
  /// new CaptainPasswordAppErrorCodes, so callers that need several codes can keep one instance
  /// instead of calling repeatedly.
  /// </summary>
  public static CaptainPasswordAppErrorCodes CaptainPasswordApp(this ErrorCodes _)
  {
    return new CaptainPasswordAppErrorCodes();
  }
}
