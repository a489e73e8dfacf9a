using System.Diagnostics;
using System.Net.Mime;
using Asp.Versioning;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;

namespace Jalnovik.DevTools.AspNetCore;

/// <summary>
/// OData controller for diagnostic items with query support and function endpoints.
/// </summary>
[DebuggerStepThrough]
[ApiController]
[ApiVersionNeutral]
[Route("odata/diagnostic-items")]
[ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest, MediaTypeNames.Application.ProblemJson)]
[ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status401Unauthorized, MediaTypeNames.Application.ProblemJson)]
[ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status403Forbidden, MediaTypeNames.Application.ProblemJson)]
[ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status405MethodNotAllowed, MediaTypeNames.Application.ProblemJson)]
[ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status408RequestTimeout, MediaTypeNames.Application.ProblemJson)]
[ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict, MediaTypeNames.Application.ProblemJson)]
[ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status415UnsupportedMediaType, MediaTypeNames.Application.ProblemJson)]
[ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status422UnprocessableEntity, MediaTypeNames.Application.ProblemJson)]
[ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status424FailedDependency, MediaTypeNames.Application.ProblemJson)]
[ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError, MediaTypeNames.Application.ProblemJson)]
[ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status502BadGateway, MediaTypeNames.Application.ProblemJson)]
[ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status503ServiceUnavailable, MediaTypeNames.Application.ProblemJson)]
[ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status504GatewayTimeout, MediaTypeNames.Application.ProblemJson)]
public class DiagnosticODataController : ODataController
  {
  private readonly ILogger<DiagnosticODataController> logger;

  // The list is static so it outlives each request's controller instance. Every request reads and
  // writes this same instance, and it lasts for the life of the process.
  private static readonly List<DiagnosticItem> Items = DiagnosticODataController.CreateSeedItems();

  // Each call builds new objects, so ResetData never shares instances with items already handed
  // out. CreatedAt is taken from the time of the call, so after a reset Item 1 is ten days older
  // than the reset, not than startup. The ids are fixed, so a reset brings back the same ids.
  private static List<DiagnosticItem> CreateSeedItems()
    {
    // A capacity of 10 fits the ten seed items. The list grows past it as items are created.
    return new List<DiagnosticItem>(10)
      {
      new DiagnosticItem { Id = "019ce0e6-db80-7af4-add1-000000000001", Name = "Item 1", Description = "First diagnostic item", Category = "Test", Priority = 1, IsActive = true, CreatedAt = DateTime.UtcNow.AddDays(-10) },
      new DiagnosticItem { Id = "019ce0e6-db80-7af4-add1-000000000002", Name = "Item 2", Description = "Second diagnostic item", Category = "Test", Priority = 2, IsActive = true, CreatedAt = DateTime.UtcNow.AddDays(-9) },
      new DiagnosticItem { Id = "019ce0e6-db80-7af4-add1-000000000003", Name = "Item 3", Description = "Third diagnostic item", Category = "Debug", Priority = 3, IsActive = false, CreatedAt = DateTime.UtcNow.AddDays(-8) },
      new DiagnosticItem { Id = "019ce0e6-db80-7af4-add1-000000000004", Name = "Item 4", Description = "Fourth diagnostic item", Category = "Debug", Priority = 1, IsActive = true, CreatedAt = DateTime.UtcNow.AddDays(-7) },
      new DiagnosticItem { Id = "019ce0e6-db80-7af4-add1-000000000005", Name = "Item 5", Description = "Fifth diagnostic item", Category = "Info", Priority = 2, IsActive = true, CreatedAt = DateTime.UtcNow.AddDays(-6) },
      new DiagnosticItem { Id = "019ce0e6-db80-7af4-add1-000000000006", Name = "Item 6", Description = "Sixth diagnostic item", Category = "Info", Priority = 1, IsActive = false, CreatedAt = DateTime.UtcNow.AddDays(-5) },
      new DiagnosticItem { Id = "019ce0e6-db80-7af4-add1-000000000007", Name = "Item 7", Description = "Seventh diagnostic item", Category = "Warning", Priority = 3, IsActive = true, CreatedAt = DateTime.UtcNow.AddDays(-4) },
      new DiagnosticItem { Id = "019ce0e6-db80-7af4-add1-000000000008", Name = "Item 8", Description = "Eighth diagnostic item", Category = "Warning", Priority = 2, IsActive = true, CreatedAt = DateTime.UtcNow.AddDays(-3) },
      new DiagnosticItem { Id = "019ce0e6-db80-7af4-add1-000000000009", Name = "Item 9", Description = "Ninth diagnostic item", Category = "Error", Priority = 1, IsActive = false, CreatedAt = DateTime.UtcNow.AddDays(-2) },
      new DiagnosticItem { Id = "019ce0e6-db80-7af4-add1-000000000010", Name = "Item 10", Description = "Tenth diagnostic item", Category = "Error", Priority = 3, IsActive = true, CreatedAt = DateTime.UtcNow.AddDays(-1) }
      };
    }

  /// <summary>
  /// Initializes a new instance of <see cref="DiagnosticODataController"/>.
  /// </summary>
  public DiagnosticODataController(ILogger<DiagnosticODataController> logger)
    { this.logger = logger; }

  /// <summary>
  /// Gets all diagnostic items with OData query support.
  /// </summary>
  /// <returns>A queryable collection of diagnostic items.</returns>
  [HttpGet]
  [EnableQuery(PageSize = 20, MaxTop = 100, AllowedQueryOptions = AllowedQueryOptions.All)]
  [ProducesResponseType(typeof(IEnumerable<DiagnosticItem>), StatusCodes.Status200OK)]
  public ActionResult<IQueryable<DiagnosticItem>> Query()
    {
    this.logger.LogInfo($"Getting all diagnostic items. Total count: {DiagnosticODataController.Items.Count}");
    // EnableQuery applies $filter, $orderby, $skip and $top to this queryable after the action
    // returns. PageSize 20 caps each response at 20 items and adds a next link. A $top above 100
    // is rejected.
    return this.Ok(DiagnosticODataController.Items.AsQueryable());
    }

  /// <summary>
  /// Gets a diagnostic item by ID with OData query support.
  /// </summary>
  /// <param name="id">The diagnostic item ID.</param>
  /// <returns>The diagnostic item or an error json problem response.</returns>
  [HttpGet("{id}")]
  [EnableQuery]
  [ProducesResponseType(StatusCodes.Status200OK)]
  [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound, MediaTypeNames.Application.ProblemJson)]
  public ActionResult<DiagnosticItem> Read([FromRoute] string id)
    {
    this.logger.LogInfo($"Getting diagnostic item with ID: {id}");
    // Ids match without regard to case, so an upper-case id in the route still finds the stored
    // item. Every lookup in this controller uses the same comparison.
    var item = DiagnosticODataController.Items.FirstOrDefault(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase));
    if (item is null)
      {
      this.logger.LogWarning($"Diagnostic item with ID {id} not found");
      return this.NotFound();
      }

    return this.Ok(item);
    }

  /// <summary>
  /// Creates a new diagnostic item.
  /// </summary>
  /// <param name="item">The diagnostic item to create.</param>
  /// <returns>The created diagnostic item.</returns>
  [HttpPost]
  [ProducesResponseType(typeof(DiagnosticItem), StatusCodes.Status201Created)]
  public ActionResult<DiagnosticItem> Create([FromBody] DiagnosticItem item)
    {
    ArgumentNullException.ThrowIfNull(item);
    // The server always assigns the id and overwrites any id in the body. Format "D" gives the
    // same 36-character hyphenated shape as the seed ids.
    item.Id = Guid.CreateVersion7().ToString("D");
    // Any CreatedAt sent by the client is replaced with the server's time.
    item.CreatedAt = DateTime.UtcNow;
    DiagnosticODataController.Items.Add(item);
    this.logger.LogInfo($"Created diagnostic item with ID: {item.Id}");
    return this.Created(item);
    }

  /// <summary>
  /// Updates an existing diagnostic item.
  /// </summary>
  /// <param name="id">The diagnostic item ID.</param>
  /// <param name="updatedItem">The updated diagnostic item.</param>
  /// <returns>The updated diagnostic item.</returns>
  [HttpPut("{id}")]
  [ProducesResponseType(typeof(DiagnosticItem), StatusCodes.Status200OK)]
  [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound, MediaTypeNames.Application.ProblemJson)]
  public ActionResult<DiagnosticItem> Replace([FromRoute] string id, [FromBody] DiagnosticItem updatedItem)
    {
    ArgumentNullException.ThrowIfNull(updatedItem);
    var index = DiagnosticODataController.Items.FindIndex(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase));
    if (index < 0)
      {
      this.logger.LogWarning($"Diagnostic item with ID {id} not found for update");
      return this.NotFound();
      }

    // The route id wins over any id in the body, so a replace cannot move an item to a different
    // id.
    updatedItem.Id = id;
    // The new object is written at the same index, so list order is kept. Properties left out of
    // the body take the type's defaults rather than the old values.
    DiagnosticODataController.Items[index] = updatedItem;
    this.logger.LogInfo($"Updated diagnostic item with ID: {id}");
    // Updated lets the OData formatter answer with 204, or with 200 and the entity, depending on
    // the request's Prefer header.
    return this.Updated(updatedItem);
    }

  /// <summary>
  /// Patches an existing diagnostic item.
  /// </summary>
  /// <param name="id">The diagnostic item ID.</param>
  /// <param name="delta">The partial updates to apply.</param>
  /// <returns>The patched diagnostic item.</returns>
  [HttpPatch("{id}")]
  [ProducesResponseType(typeof(DiagnosticItem), StatusCodes.Status200OK)]
  [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound, MediaTypeNames.Application.ProblemJson)]
  public ActionResult<DiagnosticItem> Patch([FromRoute] string id, [FromBody] Delta<DiagnosticItem> delta)
    {
    ArgumentNullException.ThrowIfNull(delta);
    var item = DiagnosticODataController.Items.FirstOrDefault(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase));
    if (item is null)
      {
      this.logger.LogWarning($"Diagnostic item with ID {id} not found for patch");
      return this.NotFound();
      }

    // Only the properties present in the body are copied, and they are written onto the stored
    // instance itself. The list therefore needs no write here. An id in the body is set back to
    // the stored one, so a patch cannot move an item to a different id.
    delta.TrySetPropertyValue(nameof(DiagnosticItem.Id), item.Id);
    delta.Patch(item);
    this.logger.LogInfo($"Patched diagnostic item with ID: {id}");
    return this.Updated(item);
    }

  /// <summary>
  /// Deletes a diagnostic item.
  /// </summary>
  /// <param name="id">The diagnostic item ID.</param>
  /// <returns>A no content response, or a not found response.</returns>
  [HttpDelete("{id}")]
  [ProducesResponseType(StatusCodes.Status204NoContent)]
  [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound, MediaTypeNames.Application.ProblemJson)]
  public ActionResult Delete([FromRoute] string id)
    {
    var item = DiagnosticODataController.Items.FirstOrDefault(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase));
    if (item is null)
      {
      this.logger.LogWarning($"Diagnostic item with ID {id} not found for deletion");
      return this.NotFound();
      }

    // The stored instance found above is removed by reference.
    DiagnosticODataController.Items.Remove(item);
    this.logger.LogInfo($"Deleted diagnostic item with ID: {id}");
    return this.NoContent();
    }

  /// <summary>
  /// OData action to reset the diagnostic data store.
  /// </summary>
  /// <returns>A message with the resulting item count.</returns>
  [HttpPost("ResetData")]
  [ProducesResponseType(StatusCodes.Status200OK)]
  public ActionResult ResetData()
    {
    // The list is emptied and refilled rather than replaced, because the field is readonly. Items
    // created since startup are dropped, and deleted seed items come back.
    DiagnosticODataController.Items.Clear();
    DiagnosticODataController.Items.AddRange(DiagnosticODataController.CreateSeedItems());
    this.logger.LogInfo($"Reset diagnostic items data store. Item count: {DiagnosticODataController.Items.Count}");
    return this.Ok(new { Message = "Data store reset successfully", Count = DiagnosticODataController.Items.Count });
    }

  /// <summary>
  /// OData action to set the priority of a diagnostic item.
  /// </summary>
  /// <param name="id">The diagnostic item ID.</param>
  /// <param name="parameters">The action parameters containing the priority value.</param>
  /// <returns>The updated diagnostic item or an error response.</returns>
  [HttpPost("{id}/SetPriority")]
  [ProducesResponseType(typeof(DiagnosticItem), StatusCodes.Status200OK)]
  [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound, MediaTypeNames.Application.ProblemJson)]
  public ActionResult<DiagnosticItem> SetPriority([FromODataUri] string id, [FromBody] ODataActionParameters parameters)
    {
    ArgumentNullException.ThrowIfNull(parameters);
    // A value that is not a boxed int is handled the same as a missing one, and this includes
    // null. Both cases return 400.
    if (!parameters.TryGetValue("priority", out var priorityObj) || priorityObj is not int priority)
      {
      this.logger.LogWarning("SetPriority action invoked without a valid priority parameter");
      return this.BadRequest(new ProblemDetails
        {
        Status = StatusCodes.Status400BadRequest,
        Title = "Priority parameter missing",
        Detail = "Request body must include an integer 'priority' property between 1 and 3."
        });
      }

    // Priority must be in the range 1 to 3, matching GetItemsByPriority. For example, 0 or 4
    // returns 400.
    if (priority < 1 || priority > 3)
      {
      this.logger.LogWarning($"SetPriority action received invalid priority value: {priority}");
      return this.BadRequest(new ProblemDetails
        {
        Status = StatusCodes.Status400BadRequest,
        Title = "Invalid priority value",
        Detail = "Priority must be between 1 (High) and 3 (Low)."
        });
      }

    // The priority is checked before the lookup, so a bad priority sent with an unknown id gets
    // 400, not 404.
    var item = DiagnosticODataController.Items.FirstOrDefault(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase));
    if (item is null)
      {
      this.logger.LogWarning($"SetPriority action could not find diagnostic item with ID {id}");
      return this.NotFound(new ProblemDetails
        {
        Status = StatusCodes.Status404NotFound,
        Title = "Diagnostic item not found",
        Detail = $"No diagnostic item exists with ID {id}."
        });
      }

    // The stored instance is changed in place, so later reads see the new priority.
    item.Priority = priority;
    this.logger.LogInfo($"SetPriority action updated diagnostic item {id} to priority {priority}");
    return this.Ok(item);
    }

  /// <summary>
  /// OData function to get all items by priority.
  /// </summary>
  /// <param name="priority">The priority value (1-3).</param>
  /// <returns>A queryable collection of diagnostic items with the specified priority.</returns>
  [HttpGet("GetItemsByPriority(priority={priority})")]
  [EnableQuery(PageSize = 20, MaxTop = 100, AllowedQueryOptions = AllowedQueryOptions.All)]
  [ProducesResponseType(typeof(IEnumerable<DiagnosticItem>), StatusCodes.Status200OK)]
  public ActionResult<IQueryable<DiagnosticItem>> GetItemsByPriority([FromODataUri] int priority)
    {
    // An out-of-range priority returns 400 before any OData query options are applied.
    if (priority < 1 || priority > 3)
      {
      this.logger.LogWarning($"Invalid priority value requested in GetItemsByPriority: {priority}");
      return this.BadRequest(new ProblemDetails
        {
        Status = StatusCodes.Status400BadRequest,
        Title = "Invalid priority value",
        Detail = "Priority must be between 1 (High) and 3 (Low)."
        });
      }

    // Where is deferred. Count runs the filter once for the log, and the returned queryable runs
    // it again when EnableQuery writes the response.
    var items = DiagnosticODataController.Items.Where(item => item.Priority == priority);
    var count = items.Count();
    this.logger.LogInfo($"Invoking GetItemsByPriority OData function. Priority: {priority}, Count: {count}");
    return this.Ok(items.AsQueryable());
    }
  }
