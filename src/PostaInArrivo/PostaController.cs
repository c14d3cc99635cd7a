/*
 * Exposes the inbox under api/posta, with every action passing its query or body values and
 * cancellation token straight to PostaService and returning that result unchanged.
 */
using Microsoft.AspNetCore.Mvc;

namespace Syrilio.PostaInArrivo;

[ApiController]
[Route("api/posta")]
public sealed class PostaController : ControllerBase
{
	private readonly PostaService _service;

	public PostaController(PostaService service) => _service = service;

	/// <summary>
	/// Query values that are left out fall back to skip 0, take 100 and no search text.
	/// </summary>
	[HttpGet("messaggi")]
	public Task<PostaPaginaDto> List([FromQuery] int skip = 0, [FromQuery] int take = 100,
		[FromQuery] string? q = null, CancellationToken ct = default)
		=> _service.List(skip, take, q, ct);

	[HttpGet("messaggi/nuovi")]
	public Task<PostaNuoviDto> Newer([FromQuery] uint uidValidity, [FromQuery] uint afterUid, CancellationToken ct)
		=> _service.Newer(uidValidity, afterUid, ct);

	[HttpGet("non-lette")]
	public Task<PostaNonLetteDto> Unread(CancellationToken ct) => _service.Unread(ct);

	/// <summary>
	/// The uid array binds from a repeated query key, e.g. uid=5&amp;uid=9 gives [5, 9].
	/// </summary>
	[HttpGet("parti")]
	public Task<PostaPartiDto> Parts([FromQuery] uint uidValidity, [FromQuery] uint[] uid, CancellationToken ct)
		=> _service.Parts(uidValidity, uid, ct);

	[HttpPost("archivia")]
	public Task<PostaArchiviaDto> Archive([FromBody] PostaArchiviaRequest? request, CancellationToken ct)
		=> _service.Archive(request!, ct);
}
