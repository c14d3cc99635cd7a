/*
 * Runs QApp-backed prints. Catalog lists the commands the repository allows for a user. Each
 * action fetches its command again by user, command id, kordId and filterId before doing anything.
 * Prints with a configuration form use two calls: LaunchConfig returns a login URL for the form
 * window, and CompleteConfig downloads the file the form produced. Direct prints use Generate,
 * which calls the QApp handler in mode N and downloads the address it answers with. Both paths
 * check the web address, run the optional mode A permission call, and fetch files only through
 * SameOriginUrl against the QApp's WebUrl.
 */
using Syrilio.Clifor;
using Syrilio.Common;
using Syrilio.QappCommands;
using Syrilio.QappCommands.Domain;
using Syrilio.QappLaunch;
using System.Globalization;
using QappHttpClient=Syrilio.QappCommands.QappHttpClient;
namespace Syrilio.Printing;
public sealed class RegistryQappPrintService
{
 readonly CliforQappPrintRepository _qapps;readonly QappLaunchRepository _tokens;readonly IHttpClientFactory _http;readonly QappHttpClient _qapp;
 const string PermissionDenied="La QApp non consente questa stampa.";
 public RegistryQappPrintService(CliforQappPrintRepository qapps,QappLaunchRepository tokens,IHttpClientFactory http,QappHttpClient qapp){_qapps=qapps;_tokens=tokens;_http=http;_qapp=qapp;}
 public IReadOnlyList<CliforQappPrintOption> Catalog(int userId,int kordId,int filterId)=>_qapps.ListForModule(userId,kordId,filterId).Select(ToOption).ToList();
 public async Task<QappPrintLaunch> LaunchConfig(int recordId,int commandId,int userId,int kordId,int filterId,CancellationToken cancellationToken)
 {
  var command=FindConfigCommand(userId,commandId,kordId,filterId);
  var mainId=recordId.ToString(CultureInfo.InvariantCulture);
  // Called only for its check. It throws when WebUrl is not an absolute http or https address, so
  // no token is minted for an unusable app.
  AppUri(command);
  await EnsurePermission(command,mainId,userId,cancellationToken);
  // Width and height fall back to 800 by 600 when the command stores zero or a negative size.
  return new QappPrintLaunch(QappEndpoint.LoginUrl(command.WebUrl,_tokens.MintToken(userId),command.UrlCommand,mainId,true),command.Width>0?command.Width:800,command.Height>0?command.Height:600);
 }
 async Task EnsurePermission(CliforQappPrintCommand command,string mainId,int userId,CancellationToken cancellationToken)
 {
  if(!command.AskForPermission) return;
  // Builds the mode A handler address with an empty token first, so a missing endpoint fails
  // before MintToken is called.
  RequireCommandEndpoint(command,mainId,"A");
  // The call is labelled with QappName, or with Caption when QappName is empty. A refusal is
  // reported with the decision's Message, or with its ErrorMessage when Message is null.
  var decision=QappAskRules.Decide(await _qapp.CallAsync(command.QappName.Length>0?command.QappName:command.Caption,QappEndpoint.HandlerUri(command.WebUrl,command.UrlCommand,mainId,_tokens.MintToken(userId),"A")!,command.Id,"A",cancellationToken),PermissionDenied);
  if(!decision.Proceed) throw ApiException.Validation("qapp",decision.Message??decision.ErrorMessage);
 }
 public async Task<GeneratedPrint> CompleteConfig(int commandId,int userId,int kordId,int filterId,string downloadUrl,CancellationToken cancellationToken)
 {
  var command=FindConfigCommand(userId,commandId,kordId,filterId);
  AppUri(command);
  // The address comes from the caller, so SameOriginUrl must accept it against WebUrl. A null
  // result becomes a validation error.
  var uri=QappEndpoint.SameOriginUrl(command.WebUrl,downloadUrl)??throw ApiException.Validation("qapp","La QApp ha restituito un indirizzo di stampa non valido.");
  return await Download(command,uri,cancellationToken);
 }
 public async Task<GeneratedPrint> Generate(int recordId,int commandId,int userId,int kordId,int filterId,CancellationToken cancellationToken)
 {
  var command=_qapps.FindAllowedForModule(userId,commandId,kordId,filterId)??throw ApiException.NotFound("Stampa QApp non disponibile.");
  if(!command.DirectFileDownload) throw ApiException.Validation("qapp","Questa stampa QApp richiede la maschera di configurazione.");
  AppUri(command);
  await EnsurePermission(command,recordId.ToString(CultureInfo.InvariantCulture),userId,cancellationToken);
  RequireCommandEndpoint(command,recordId.ToString(CultureInfo.InvariantCulture),"N");
  var answer=await _qapp.CallAsync(command.Caption,CommandUri(command,recordId,_tokens.MintToken(userId)),command.Id,"N",cancellationToken);
  // A download address takes precedence over any error text. Without either, the generic message
  // is thrown.
  if(!string.IsNullOrWhiteSpace(answer.DownloadUrl))
  {
   var uri=QappEndpoint.SameOriginUrl(command.WebUrl,answer.DownloadUrl)??throw ApiException.Validation("qapp","La QApp ha restituito un indirizzo di stampa non valido.");
   return await Download(command,uri,cancellationToken);
  }
  if(answer.ErrorMessage is {Length:>0}) throw ApiException.Validation("qapp",answer.ErrorMessage);
  throw ApiException.Validation("qapp","La QApp non ha restituito il file della stampa.");
 }
 async Task<GeneratedPrint> Download(CliforQappPrintCommand command,Uri downloadUri,CancellationToken cancellationToken)
 {
  var client=_http.CreateClient("qapp");client.Timeout=TimeSpan.FromSeconds(30);
  using var fileResult=await client.GetAsync(downloadUri,cancellationToken);fileResult.EnsureSuccessStatusCode();
  // The cap of 52428800 bytes is 50 × 1024 × 1024, checked after the whole body has been read.
  var content=await fileResult.Content.ReadAsByteArrayAsync(cancellationToken);if(content.Length>52428800)throw ApiException.Validation("qapp","La stampa QApp supera 50 MB.");
  // The file name is the cleaned Caption plus the Extension. The media type falls back to
  // application/octet-stream when the response has no Content-Type.
  return new GeneratedPrint(content,SafeFileName(command.Caption)+'.'+command.Extension,fileResult.Content.Headers.ContentType?.MediaType??"application/octet-stream");
 }
 CliforQappPrintCommand FindConfigCommand(int userId,int commandId,int kordId,int filterId)
 {
  var command=_qapps.FindAllowedForModule(userId,commandId,kordId,filterId)??throw ApiException.NotFound("Stampa QApp non disponibile.");
  // Only commands with a configuration form may use the LaunchConfig and CompleteConfig path.
  // Direct prints go through Generate instead.
  if(!command.ConfigFormDefined) throw ApiException.Validation("qapp","Questa stampa QApp non ha una maschera di configurazione.");
  return command;
 }
 static Uri AppUri(CliforQappPrintCommand command)
  =>Uri.TryCreate(command.WebUrl,UriKind.Absolute,out var uri)&&(uri.Scheme==Uri.UriSchemeHttp||uri.Scheme==Uri.UriSchemeHttps)?uri:throw ApiException.Validation("qapp","La QApp non ha un indirizzo web valido.");
 static void RequireCommandEndpoint(CliforQappPrintCommand command,string mainId,string mode)
  =>_=QappEndpoint.HandlerUri(command.WebUrl,command.UrlCommand,mainId,"",mode)??throw ApiException.Validation("qapp","La QApp non ha un indirizzo web valido.");
 static Uri CommandUri(CliforQappPrintCommand command,int recordId,string token)
  =>QappEndpoint.HandlerUri(command.WebUrl,command.UrlCommand,recordId.ToString(CultureInfo.InvariantCulture),token,"N")
   ??throw ApiException.Validation("qapp","La QApp non ha un indirizzo web valido.");
 static CliforQappPrintOption ToOption(CliforQappPrintCommand x)=>new(x.Id,x.Caption,x.Extension,x.ConfigFormDefined,x.Width,x.Height,x.RequireConfirmation);
 /// <summary>
 /// Each character that the platform rejects in file names becomes an underscore, and then the
 /// result is trimmed. For example, "Fattura 1/2 " gives "Fattura 1_2".
 /// </summary>
 static string SafeFileName(string value)=>string.Concat(value.Select(c=>Path.GetInvalidFileNameChars().Contains(c)?'_':c)).Trim();
}
