/*
 * Supplies the parts around a signed binding grant. These are the wording of the prompt asking a
 * user to connect a DWG to a platform drawing, per-environment trust data (issuer plus RSA public
 * keys by key id) chosen from the platform origin, a session context pairing, and the immutable
 * result of a verified grant. BindingGrantTrust hands out keys only as copies through TryGetKey,
 * and VerifiedBindingGrant is built from an already-extracted positional array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObteVio.WebBridge;
using System.Security.Cryptography;namespace ObteVio.WebBridge;
public sealed class BindingGrantPromptModel{
 public string Title{get;}
 public string Question{get;}
 public IReadOnlyList<string> Lines{get;}
 public string VerificationSentence{get;}
 public string MetadataSentence{get;}
 public string Details{get;}
 /// <summary>
 /// Only BindingGrantPrompt.Build creates instances; everything except the lines and details is
 /// fixed text.
 /// </summary>
 internal BindingGrantPromptModel(string[] lines,string details){Title="Fernvale Automation Studio";Question="Connect this DWG to this drawing in Fernvale Automation Studio?";Lines=Array.AsReadOnly(lines);VerificationSentence="Fernvale Automation Studio verified your access to this drawing. This does not check the drawing geometry.";MetadataSentence="Names are verified metadata, not proof that a similarly named project is the intended one.";Details=details;}
}
public static class BindingGrantPrompt{
 public static BindingGrantPromptModel Build(string dwgFileName,string workspaceName,string projectName,string drawingName,string versionName,Guid platformTenantId,Guid projectId,Guid drawingId,Guid drawingVersionId)
 {return new BindingGrantPromptModel(new[]{"DWG file: "+dwgFileName,"Workspace: "+workspaceName,"Project: "+projectName,"Drawing: "+drawingName,"Version: "+versionName},string.Join(Environment.NewLine,"Workspace ID: "+platformTenantId.ToString("D"),"Project ID: "+projectId.ToString("D"),"Drawing ID: "+drawingId.ToString("D"),"Drawing version ID: "+drawingVersionId.ToString("D")));}
}
public sealed class BindingGrantTrust{
 /// <summary>
 /// Maps key id to RSA public key with ordinal comparison; it is filled only by the constructor.
 /// </summary>
 private readonly Dictionary<string,RSAParameters> keys;
 private const string ProductionModulus="lztufKgEOEJs2t3saL6l7Fj49-iRAxJpP5z1vlMS5AKvhafs10TcRb3Hvke-nZJqLQC-tNmAB77LifMg_aQfgU1ZAn6n5hRpA_0NO3hYG5eWk6xp8BLVG_wn2L1sZj7yk1E1q-HHaOnc5eX67h2A-nh3JFk_9n5GxT3khO-6V3y172U2LYTSg6-Tqp2np1i2hCWAVr8xGt0Sk_DkghXFUGE_n008LiFu7wesDT1ZyuIMgeXiPrNcyMymLyan_ffR1db9Yx_eCYVsx0YzlcdstxSB252kYxRoowuLwaQH_2xIPKBF8e2TIBj56T2SM-qSmxZ1ugfuPrsPHKq8Ewzt4Btnye3Zmok7Tnew9rB7qDwlncA3ZcFtn8zqjNJsfvPWmP8F6-IbBsnlcwHO3oc8mTrA4msen8mxN6NACofkSn-RAcylnSXW61TMIN1NmtwLkNOoe2Ylo5g3wVkldDYCrAopii3UDc9-od2eu1ZrdyIX3TsLDnh4Uq-Z0yGn4jCV";
 private const string StagingModulus="oNYVVZEaxkgGq8jSQ6yaMlRyUOJvjoUGhJ_-CJsportWPZH3vy-JtOzeeu9-DP47E94HvP-aJFxZIPktPP18b8ynSC0u8RjNvs1dHzMbdXpSWp8lJpfR_Y13J1kW4rOhydYKvbalA7XNK0JeZ5k0aUWbYLaHnNqTl1xhF6DepfdHp2hAqUeCtw7gOvEbOu6WGSP-jl8nlJF3xXoPlWQe62wg42_TZM1WZxtTaNGio9vIBcJoxiYfHH1uBWo32GmJJn65Zv6q2ro-4ZgSMcJge3Fr8-W-U8z3XBRTefcmE4WfULRAwkKzYs6KN-s-Y-QKKB3dAafezlChmVsE7BgdWesEANrh5QrTkxEDChJQKAgzJMpC5BQLiaNE-9ttnX9YHzph8eRA7xPbFmkM29_DgSYHANG-SZJmeuLKQVO6-htrot-j7em7BtyIG1pUj8uQyjU-hTITK2xIZqr197SnEdUqKsolD5FBQ-tLN0ey0Wszcr8OspxKKzwKHKbTLvSz";
 private const string Exponent="AQAB";
 /// <summary>
 /// Each built-in trust holds one issuer and exactly one key id.
 /// </summary>
 public static BindingGrantTrust Release{get;}=new BindingGrantTrust("production","https://platform.fernvale-studio.example/binding-grants/v1",new Dictionary<string,RSAParameters>{["leaf-binding-grant-production-v1"]=PublicKey(ProductionModulus)});
 public static BindingGrantTrust Staging{get;}=new BindingGrantTrust("staging","https://platform-staging.fernvale-studio.example/binding-grants/v1",new Dictionary<string,RSAParameters>{["leaf-binding-grant-staging-v1"]=PublicKey(StagingModulus)});
 /// <summary>
 /// Keys are copied into a fresh dictionary, so later changes to the supplied dictionary or its
 /// arrays do not reach this instance.
 /// </summary>
 private BindingGrantTrust(string environmentName,string issuer,IDictionary<string,RSAParameters> supplied){EnvironmentName=environmentName??throw new ArgumentNullException(nameof(environmentName));Issuer=issuer??throw new ArgumentNullException(nameof(issuer));keys=new Dictionary<string,RSAParameters>(StringComparer.Ordinal);foreach(var key in supplied)keys.Add(key.Key,Copy(key.Value));}
 /// <summary>
 /// Only modulus and exponent are cloned and any other fields are dropped, so every stored or
 /// returned key is public-only.
 /// </summary>
 static RSAParameters Copy(RSAParameters key)=>new RSAParameters{Modulus=key.Modulus==null?null:(byte[])key.Modulus.Clone(),Exponent=key.Exponent==null?null:(byte[])key.Exponent.Clone()};
 public string EnvironmentName{get;}
 public string Issuer{get;}
 public static BindingGrantTrust ForTests(string environmentName,string issuer,IDictionary<string,RSAParameters> keys){return new BindingGrantTrust(environmentName,issuer,keys);}
 public static BindingGrantTrust ForOrigin(Uri platformOrigin){
  if(platformOrigin==null||!platformOrigin.IsAbsoluteUri||!string.IsNullOrEmpty(platformOrigin.UserInfo))return null;
  if(platformOrigin.Scheme!=Uri.UriSchemeHttps&&platformOrigin.Scheme!=Uri.UriSchemeHttp)return null;
  // Any loopback origin, over http or https, gets Staging.
  if(platformOrigin.IsLoopback)return Staging;
  // Release requires https and one of the two listed hosts. Every other origin, including plain
  // http to those hosts, returns null, so only loopback ever selects Staging.
  if(platformOrigin.Scheme==Uri.UriSchemeHttps&&(string.Equals(platformOrigin.Host,"app.fernvale-studio.example",StringComparison.OrdinalIgnoreCase)||string.Equals(platformOrigin.Host,"platform.fernvale-studio.example",StringComparison.OrdinalIgnoreCase)))return Release;
  return null;
 }
 private static RSAParameters PublicKey(string modulus){return new RSAParameters{Modulus=Decode(modulus),Exponent=Decode(Exponent)};}
 /// <summary>
 /// Converts base64url to bytes by mapping - and _ back to + and /, then padding to a multiple of
 /// four: a 6-character value gets (4 - 6 % 4) % 4 = 2 pad characters, and a 4-character value gets
 /// none.
 /// </summary>
 private static byte[] Decode(string value){return Convert.FromBase64String(value.Replace('-','+').Replace('_','/')+new string('=',(4-value.Length%4)%4));}
 /// <summary>
 /// An unknown kid yields false and a default key; a known one yields a fresh copy.
 /// </summary>
 internal bool TryGetKey(string kid,out RSAParameters key){if(!keys.TryGetValue(kid,out var supplied)){key=default(RSAParameters);return false;}key=Copy(supplied);return true;}
}
/// <summary>
/// Pairs a plugin session id with a document fingerprint; neither is validated here.
/// </summary>
public sealed class BindingGrantContext{
 public Guid PluginSessionId{get;}
 public string DocumentFingerprint{get;}
 public BindingGrantContext(Guid pluginSessionId,string documentFingerprint){PluginSessionId=pluginSessionId;DocumentFingerprint=documentFingerprint;}
}
public sealed class VerifiedBindingGrant{
 public long SchemaVersion{get;}
 public string Issuer{get;}
 public string Audience{get;}
 public Guid PlatformTenantId{get;}
 public string WorkspaceName{get;}
 public Guid ProjectId{get;}
 public string ProjectName{get;}
 public Guid DrawingId{get;}
 public string DrawingName{get;}
 public Guid DrawingVersionId{get;}
 public string VersionName{get;}
 public Guid ActorBindingId{get;}
 public Guid PluginSessionId{get;}
 public string DocumentFingerprint{get;}
 public long Iat{get;}
 public long Exp{get;}
 public string Nonce{get;}
 public string TokenSha256{get;}
 /// <summary>
 /// Reads p positionally, indices 0 to 16 in the property order above. The schema version and both
 /// timestamps must be boxed longs, and six ids go through Guid.Parse, so a wrong type or malformed
 /// id throws rather than yielding a partial object. The digest is kept unchanged as TokenSha256.
 /// </summary>
 internal VerifiedBindingGrant(object[] p,string digest){SchemaVersion=(long)p[0];Issuer=(string)p[1];Audience=(string)p[2];PlatformTenantId=Guid.Parse((string)p[3]);WorkspaceName=(string)p[4];ProjectId=Guid.Parse((string)p[5]);ProjectName=(string)p[6];DrawingId=Guid.Parse((string)p[7]);DrawingName=(string)p[8];DrawingVersionId=Guid.Parse((string)p[9]);VersionName=(string)p[10];ActorBindingId=Guid.Parse((string)p[11]);PluginSessionId=Guid.Parse((string)p[12]);DocumentFingerprint=(string)p[13];Iat=(long)p[14];Exp=(long)p[15];Nonce=(string)p[16];TokenSha256=digest;}
}
