/*
 * Hosts the point-of-sale mobile HTTP API and wires every endpoint to the order, payment,
 * printing, licensing and cloud-sync services. Main builds the logger, reads a one-off startup
 * snapshot of the API options (which an agent config file can override), binds Kestrel to one
 * address, registers all services as singletons and then maps the routes. Order endpoints read the
 * Firebird order table directly through schema-resolved column names, and mutating endpoints
 * return a version object built from that table. Kitchen and bar printing keep a per-line
 * printed-quantity state, so new tickets carry only unprinted quantities and cancel tickets carry
 * only already-printed ones. Cloud-sync settings are written back to the app settings file and the
 * configuration is reloaded, so the options monitor sees them without a restart.
 */
using WelmeDex.Application.Caching;
using WelmeDex.Application.Concurrency;
using WelmeDex.Application.Data;
using WelmeDex.Application.Orders;
using WelmeDex.Application.Payments;
using WelmeDex.Application.Printing;
using WelmeDex.Core.Enums;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using WelmeDex.Core.Models.Reports;
using WelmeDex.Infrastructure.Data;
using WelmeDex.Infrastructure.Printing;
using WelmeDex.Infrastructure.Repositories;
using WelmeDex.Mobile.Api.Options;
using WelmeDex.Mobile.Api.Contracts;
using WelmeDex.Mobile.Api.Services;
using WelmeDex.Licensing;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Events;
using System.Drawing.Printing;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;
using WelmeDex.Mobile.Api.Services.RevenueCloud;

internal class Program
{
    private static async Task Main(string[] args)
    {
        // Framework logs below Warning are dropped. Files roll daily under a logs folder beside
        // the executable and the last 30 are kept. Setting shared to true lets more than one
        // process append to the same file.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft.AspNetCore", LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .WriteTo.File(
                Path.Combine(AppContext.BaseDirectory, "logs", "api-.log"),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                shared: true,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 30)
            .CreateLogger();

        // Settings are read from the program's folder, where POST /cloud-sync/config writes them.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        // Lets the same executable run under the Windows service control manager, with this name
        // as the service name.
        builder.Host.UseWindowsService(options =>
        {
            options.ServiceName = "WelmeDex Mobile API";
        });
        // Sends all host and framework logging through the Serilog logger configured above.
        builder.Host.UseSerilog();

        // These bindings feed IOptions and IOptionsMonitor, so handlers that inject
        // IOptionsMonitor<CloudSyncOptions> see reloaded values. The startup snapshot below does
        // not.
        builder.Services.Configure<WelmeDexApiOptions>(builder.Configuration.GetSection("WelmeDexApi"));
        builder.Services.Configure<CloudSyncOptions>(builder.Configuration.GetSection("CloudSync"));

        // This snapshot is read once. Changes to bind address, port or database path need a
        // restart, unlike CloudSync values read through the options monitor. If the section is
        // missing, the defaults of a new options object are used.
        var startupOptions = builder.Configuration.GetSection("WelmeDexApi").Get<WelmeDexApiOptions>() ?? new WelmeDexApiOptions();
        // Must run before the bind address is resolved and Kestrel is configured, because the
        // agent config file can replace both BindIp and Port.
        ApplyAgentPortOverride(startupOptions);
        // Throws on a value that is not an IP address, so startup fails instead of listening on
        // some other interface.
        var bindAddress = ResolveBindAddress(startupOptions.BindIp);

        builder.WebHost.ConfigureKestrel(options =>
        {
            // Kestrel listens on this single address and port only; the same pair is reported by
            // /server/info and shown by the desktop host.
            options.Listen(bindAddress, startupOptions.Port);
        });

        // The factory delegate defers database-path resolution until the factory is first
        // requested. The path is then fixed for the life of the process because the registration
        // is a singleton.
        builder.Services.AddSingleton(_ => new DbConnectionFactory(ResolveDatabasePath(startupOptions.DatabasePath)));
        // Every service here is a singleton, so any state these services hold, such as locks,
        // idempotency records or caches, is shared by all requests and lives as long as the
        // process.
        builder.Services.AddSingleton<OrderLockService>();
        builder.Services.AddSingleton<IdempotencyService>();
        builder.Services.AddSingleton<LicenseCacheService>();
        builder.Services.AddSingleton<FirebirdSchemaResolver>();
        builder.Services.AddSingleton<OrderMutationService>();
        builder.Services.AddSingleton<PaymentService>();
        builder.Services.AddSingleton<PrinterProfileStore>();
        builder.Services.AddSingleton<IUserRepository, UserRepository>();
        builder.Services.AddSingleton<IZoneRepository, ZoneRepository>();
        builder.Services.AddSingleton<ITableRepository, TableRepository>();
        builder.Services.AddSingleton<IProductRepository, ProductRepository>();
        builder.Services.AddSingleton<IOrderRepository, OrderRepository>();
        builder.Services.AddSingleton<IInventoryRepository, InventoryRepository>();
        builder.Services.AddSingleton<IKitchenPrintStateRepository, KitchenPrintStateRepository>();
        builder.Services.AddSingleton<ReportRepository>();
        builder.Services.AddSingleton<AuthService>();
        builder.Services.AddSingleton<LoginRateLimiter>();
        builder.Services.AddSingleton<LicenseValidator>();
        builder.Services.AddSingleton<MobileLicenseOnlineService>();
        builder.Services.AddSingleton<MobileLicenseService>();
        builder.Services.AddSingleton<IPrintService, PrintService>();
        builder.Services.AddSingleton<PrintServiceFacade>();
        // The named client used for cloud sync calls gets a 120-second timeout, longer than the
        // HttpClient default of 100 seconds.
        builder.Services.AddHttpClient("RevenueCloud", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(120);
        });
        builder.Services.AddSingleton<HmacRequestSigner>();
        builder.Services.AddSingleton<CloudSyncStatusService>();
        builder.Services.AddSingleton<CloudSyncSchemaService>();
        builder.Services.AddSingleton<CloudSyncHeartbeatService>();
        builder.Services.AddSingleton<RevenueCloudInvoiceSyncService>();
        builder.Services.AddSingleton<RevenueCloudOpenTableSyncService>();
        builder.Services.AddSingleton<RevenueCloudInventorySyncService>();
        builder.Services.AddSingleton<RevenueCloudResetResyncService>();
        // Hosted services start with the host and run in the background alongside request
        // handling, whether the app runs as a service, a console or the desktop host.
        builder.Services.AddHostedService<PrinterProfileWatcher>();
        builder.Services.AddHostedService<RevenueCloudSyncHostedService>();

        var app = builder.Build();

        // Each request produces one log line that includes the caller's IP, written as "-" when
        // the connection has no remote address.
        app.UseSerilogRequestLogging(options =>
        {
            options.MessageTemplate = "HTTP {RequestMethod} {RequestPath} from {RemoteIpAddress} responded {StatusCode} in {Elapsed:0.0000} ms";
            options.EnrichDiagnosticContext = (diagnosticContext, httpContext) =>
            {
                diagnosticContext.Set("RemoteIpAddress", httpContext.Connection.RemoteIpAddress?.ToString() ?? "-");
            };
        });
        // Middleware runs in registration order ahead of every mapped endpoint: allowlist, then
        // authentication, then licensing. Reordering changes which checks a request meets first.
        app.UseMiddleware<IpAllowlistMiddleware>();
        app.UseMiddleware<AuthMiddleware>();
        app.UseMiddleware<LicenseMiddleware>();

        app.MapGet("/health", () => Results.Ok(new
        {
            ok = true,
            service = "WelmeDex.Mobile.Api",
            time = DateTimeOffset.Now
        }));

        // databaseConnected runs a live query on every call, so this endpoint reflects the current
        // state of the database rather than startup state.
        app.MapGet("/server/info", (DbConnectionFactory db, PrinterProfileStore printers) => Results.Ok(new
        {
            ok = true,
            name = "WelmeDex Mobile API",
            version = "1.0.0",
            apiVersion = 1,
            bindIp = bindAddress.ToString(),
            port = startupOptions.Port,
            databaseConnected = IsDatabaseConnected(db),
            databasePath = db.DatabasePath,
            databaseName = Path.GetFileName(db.DatabasePath),
            printerCount = printers.GetAll().Count,
            printerConfigDirectory = PrinterProfileStore.ConfigDirectory,
            agentConfigPath = GetAgentConfigFilePath()
        }));

        app.MapGet("/server/printers", (PrinterProfileStore store) =>
        {
            var profiles = store.GetAll();
            var routing = store.GetRoutingSettings();
            // The installed printers are known only on Windows; elsewhere a Windows profile is offline.
            var installed = (OperatingSystem.IsWindows() ? PrinterSettings.InstalledPrinters.Cast<string>() : [])
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Each role resolves to a profile through DescribePrinterRole's fallback chain.
            // Network profiles are probed by TCP, so the response can take up to 300 ms per
            // network check.
            return Results.Ok(new
            {
                roles = new object[]
                {
                    DescribePrinterRole("bill", routing.Bill, profiles, installed),
                    DescribePrinterRole("kitchen", routing.KitchenTicket, profiles, installed),
                    DescribePrinterRole("cupLabel", routing.CupLabel, profiles, installed)
                },
                printers = profiles.Select(profile => new
                {
                    id = profile.Id,
                    name = profile.Name,
                    printerName = profile.PrinterName,
                    connectionType = profile.ConnectionType.ToString(),
                    isDefault = profile.IsDefault,
                    online = IsPrinterReachable(profile, installed)
                })
            });
        });

        app.MapGet("/cloud-sync/status", (IOptionsMonitor<CloudSyncOptions> options, CloudSyncStatusService status) =>
        {
            // The snapshot combines the tracked run state with the current options, so an edit
            // saved through POST /cloud-sync/config shows here after the reload.
            var snapshot = status.GetSnapshot(options.CurrentValue);
            return Results.Ok(new
            {
                enabled = snapshot.Enabled,
                configured = snapshot.Configured,
                state = snapshot.State,
                tenantId = snapshot.TenantId,
                storeId = snapshot.StoreId,
                intervalSeconds = snapshot.IntervalSeconds,
                batchSize = snapshot.BatchSize,
                lastStartedAt = snapshot.LastStartedAt,
                lastSyncAt = snapshot.LastSyncAt,
                lastError = snapshot.LastError
            });
        });

        app.MapGet("/cloud-sync/config", (IOptionsMonitor<CloudSyncOptions> options) =>
        {
            var current = options.CurrentValue;
            // Interval and batch are reported in their normalized form. The sync key itself is
            // never returned; only whether one is set.
            return Results.Ok(new
            {
                enabled = current.Enabled,
                configured = current.HasRequiredCloudSettings,
                tenantId = current.TenantId,
                storeId = current.StoreId,
                workerUrl = current.WorkerUrl,
                intervalSeconds = current.NormalizedIntervalSeconds,
                batchSize = current.NormalizedBatchSize,
                hasSyncKey = !string.IsNullOrWhiteSpace(current.SyncKey)
            });
        });

        app.MapPost("/cloud-sync/config", async (
            CloudSyncConfigRequest request,
            IConfiguration configuration,
            CancellationToken cancellationToken) =>
        {
            CloudSyncOptions normalized;
            try
            {
                // Normalizes and validates the request. BuildCloudSyncOptions throws
                // ArgumentException when sync is enabled without the required settings, which
                // becomes a 400 here.
                normalized = BuildCloudSyncOptions(request);
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { ok = false, error = "invalid_cloud_sync_config", message = ex.Message });
            }

            // The whole CloudSync section is rewritten in the existing settings file before the
            // reload, so the reload reads the new values.
            await PersistCloudSyncOptionsAsync(normalized, cancellationToken);
            if (configuration is IConfigurationRoot root)
            {
                // Forces the configuration providers to re-read their sources now, so
                // IOptionsMonitor consumers see the new section at once.
                root.Reload();
            }

            // Echoes the normalized values, so a caller sending an interval of 10 sees 60 in the
            // response.
            return Results.Ok(new
            {
                ok = true,
                enabled = normalized.Enabled,
                configured = normalized.HasRequiredCloudSettings,
                tenantId = normalized.TenantId,
                storeId = normalized.StoreId,
                workerUrl = normalized.WorkerUrl,
                intervalSeconds = normalized.NormalizedIntervalSeconds,
                batchSize = normalized.NormalizedBatchSize,
                hasSyncKey = !string.IsNullOrWhiteSpace(normalized.SyncKey)
            });
        });

        app.MapPost("/cloud-sync/heartbeat", async (
            CloudSyncHeartbeatService heartbeat,
            CloudSyncStatusService status,
            IOptionsMonitor<CloudSyncOptions> options,
            CancellationToken cancellationToken) =>
        {
            // The run is marked as started before the send so that the status endpoint shows it in
            // progress. A skipped heartbeat is still recorded as a success.
            status.MarkRunning();
            var result = await heartbeat.SendAsync(cancellationToken);
            if (result.Ok || result.Skipped)
            {
                status.MarkSuccess();
            }
            else
            {
                status.MarkError(result.Error ?? "heartbeat_failed");
            }

            var snapshot = status.GetSnapshot(options.CurrentValue);
            // The response is always 200; the outcome is in ok, skipped and error, with the status
            // snapshot taken after the mark.
            return Results.Ok(new
            {
                ok = result.Ok,
                skipped = result.Skipped,
                error = result.Error,
                status = snapshot
            });
        });

        app.MapPost("/cloud-sync/run", async (
            RevenueCloudInvoiceSyncService invoiceSync,
            RevenueCloudOpenTableSyncService openTableSync,
            RevenueCloudInventorySyncService inventorySync,
            CloudSyncStatusService status,
            IOptionsMonitor<CloudSyncOptions> options,
            CancellationToken cancellationToken) =>
        {
            // The three syncs run one after another and each failure is caught separately, so a
            // failing invoice sync still lets the open-table and inventory syncs run.
            status.MarkRunning();

            RevenueCloudInvoiceSyncResult invoiceResult;
            try
            {
                invoiceResult = await invoiceSync.SyncPendingAsync(cancellationToken);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                invoiceResult = RevenueCloudInvoiceSyncResult.Failed("invoice_sync_exception: " + ex.Message, 0, 0, 0);
            }

            RevenueCloudOpenTableSyncResult tableResult;
            try
            {
                tableResult = await openTableSync.SyncAsync(cancellationToken);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                tableResult = RevenueCloudOpenTableSyncResult.Failure("open_table_sync_exception: " + ex.Message, 0);
            }

            RevenueCloudInventorySyncResult inventoryResult;
            try
            {
                inventoryResult = await inventorySync.SyncTodayAsync(cancellationToken);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                inventoryResult = RevenueCloudInventorySyncResult.Failure("inventory_sync_exception: " + ex.Message, "", 0);
            }

            // Each part counts as good when it succeeded or was skipped. One failed part makes the
            // whole run an error.
            var allOk = (invoiceResult.Ok || invoiceResult.Skipped)
                        && (tableResult.Ok || tableResult.Skipped)
                        && (inventoryResult.Ok || inventoryResult.Skipped);
            if (allOk)
            {
                status.MarkSuccess();
            }
            else
            {
                // The recorded error is the first non-null one in the order invoices, open tables,
                // inventory, falling back to a generic code.
                status.MarkError(invoiceResult.Error ?? tableResult.Error ?? inventoryResult.Error ?? "cloud_sync_failed");
            }

            var snapshot = status.GetSnapshot(options.CurrentValue);
            return Results.Ok(new
            {
                ok = allOk,
                error = invoiceResult.Error ?? tableResult.Error ?? inventoryResult.Error,
                invoices = new
                {
                    ok = invoiceResult.Ok,
                    skipped = invoiceResult.Skipped,
                    error = invoiceResult.Error,
                    seededVersions = invoiceResult.SeededVersions,
                    queued = invoiceResult.Queued,
                    sent = invoiceResult.Sent,
                    accepted = invoiceResult.Accepted,
                    ignored = invoiceResult.Ignored
                },
                openTables = new
                {
                    ok = tableResult.Ok,
                    skipped = tableResult.Skipped,
                    error = tableResult.Error,
                    sent = tableResult.Sent,
                    accepted = tableResult.Accepted,
                    failed = tableResult.Failed
                },
                inventory = new
                {
                    ok = inventoryResult.Ok,
                    skipped = inventoryResult.Skipped,
                    error = inventoryResult.Error,
                    businessDate = inventoryResult.BusinessDate,
                    sent = inventoryResult.Sent,
                    accepted = inventoryResult.Accepted,
                    failed = inventoryResult.Failed
                },
                status = snapshot
            });
        });

        app.MapPost("/cloud-sync/reset-resync", async (
            CloudSyncResetResyncRequest request,
            RevenueCloudResetResyncService resetResync,
            CloudSyncStatusService status,
            IOptionsMonitor<CloudSyncOptions> options,
            IConfiguration configuration,
            CancellationToken cancellationToken) =>
        {
            // Times of day are dropped so the range is whole days. Unset dates deserialize as
            // DateTime.MinValue and are rejected here, as is a range ending before it starts, such
            // as from 10th to 9th.
            var fromDate = request.FromDate.Date;
            var toDate = request.ToDate.Date;
            if (fromDate == DateTime.MinValue.Date || toDate == DateTime.MinValue.Date || toDate < fromDate)
            {
                return Results.BadRequest(new { ok = false, error = "invalid_date_range" });
            }

            if (configuration is IConfigurationRoot root)
            {
                // Reloading first makes the proof check use the settings currently saved in the
                // file, not a value cached before the last edit.
                root.Reload();
            }

            var currentOptions = options.CurrentValue;
            // The proof is checked against the current options and the exact normalized range, so
            // a proof for one range does not match another range.
            if (!CloudSyncResetProof.IsValid(request.ResetProof, currentOptions, fromDate, toDate))
            {
                return Results.BadRequest(new { ok = false, error = "reset_not_authorized" });
            }

            status.MarkRunning();
            // Only result.Ok decides success; unlike the other sync endpoints there is no skipped
            // state at this level.
            var result = await resetResync.ResetAndResyncAsync(fromDate, toDate, cancellationToken);
            if (result.Ok)
            {
                status.MarkSuccess();
            }
            else
            {
                status.MarkError(result.Error ?? "reset_resync_failed");
            }

            var snapshot = status.GetSnapshot(currentOptions);
            return Results.Ok(new
            {
                ok = result.Ok,
                error = result.Error,
                fromDate = fromDate.ToString("yyyy-MM-dd"),
                toDate = toDate.ToString("yyyy-MM-dd"),
                reset = new
                {
                    ok = result.Reset.Ok,
                    error = result.Reset.Error,
                    totalDeleted = result.Reset.TotalDeleted
                },
                invoices = result.Invoices == null ? null : new
                {
                    ok = result.Invoices.Ok,
                    error = result.Invoices.Error,
                    prepared = result.Invoices.Prepared,
                    sent = result.Invoices.Sent,
                    accepted = result.Invoices.Accepted,
                    failed = result.Invoices.Failed
                },
                inventory = result.Inventory == null ? null : new
                {
                    ok = result.Inventory.Ok,
                    error = result.Inventory.Error,
                    sent = result.Inventory.Sent,
                    accepted = result.Inventory.Accepted,
                    failed = result.Inventory.Failed
                },
                openTables = result.OpenTables == null ? null : new
                {
                    ok = result.OpenTables.Ok,
                    skipped = result.OpenTables.Skipped,
                    error = result.OpenTables.Error,
                    sent = result.OpenTables.Sent,
                    accepted = result.OpenTables.Accepted,
                    failed = result.OpenTables.Failed
                },
                status = snapshot
            });
        });

        app.MapGet("/zones", (IZoneRepository zones) => Results.Ok(new
        {
            zones = zones.GetAll().Select(zone => new
            {
                id = zone.Id,
                externalId = zone.ExternalId,
                name = zone.Name
            })
        }));

        app.MapGet("/tables", (string? zoneId, ITableRepository tables) =>
        {
            var summaries = tables.GetSummariesByZone(zoneId);
            return Results.Ok(new { tables = summaries.Select(ToMobileTable) });
        });

        app.MapGet("/tables/{tableId}/status", (
            string tableId,
            ITableRepository tables,
            DbConnectionFactory db,
            FirebirdSchemaResolver schemaResolver) =>
        {
            // Searches tables across every zone and matches either the external id or the numeric
            // id as text, both case-insensitively, so "T01" and "t01" find the same table.
            var table = tables.GetSummariesByZone(null)
                .FirstOrDefault(item =>
                    string.Equals(item.TableExternalId, tableId, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(item.TableId.ToString(), tableId, StringComparison.OrdinalIgnoreCase));
            if (table == null)
            {
                return Results.Json(
                    new { ok = false, error = "not_found" },
                    statusCode: StatusCodes.Status404NotFound);
            }

            // TryGetOrderVersion returns null for a table without an order or on any error, and
            // updatedAt then falls back to the table's occupied time.
            var version = TryGetOrderVersion(db, schemaResolver, table.OrderId);
            return Results.Ok(new
            {
                tableExternalId = table.TableExternalId,
                hasOrder = !string.IsNullOrWhiteSpace(table.OrderId),
                orderId = table.OrderId,
                updatedAt = version ?? table.OccupiedAt
            });
        });

        app.MapGet("/printed-bills/today", (ReportRepository reports) =>
        {
            // The range is the local calendar day, from midnight today to midnight tomorrow.
            var from = DateTime.Today;
            var to = from.AddDays(1);
            var invoices = reports.GetInvoices(from, to);
            return Results.Ok(new { invoices = invoices.Select(ToMobileInvoiceSummary) });
        });

        app.MapGet("/printed-bills/{orderId}", (string orderId, ReportRepository reports) =>
        {
            if (string.IsNullOrWhiteSpace(orderId))
            {
                return Results.Json(
                    new { ok = false, error = "invalid_order_id" },
                    statusCode: StatusCodes.Status400BadRequest);
            }

            var from = DateTime.Today;
            var to = from.AddDays(1);
            // Only invoices from today are searched, so a bill from an earlier day returns 404
            // here even if it exists.
            var invoice = reports.GetInvoices(from, to)
                .FirstOrDefault(item => string.Equals(item.OrderId, orderId, StringComparison.OrdinalIgnoreCase));
            if (invoice == null)
            {
                return Results.Json(
                    new { ok = false, error = "not_found" },
                    statusCode: StatusCodes.Status404NotFound);
            }

            var summary = ToMobileInvoiceSummary(invoice);
            var lines = reports.GetInvoiceLines(orderId);
            return Results.Ok(new { invoice = summary, lines = lines.Select(ToMobileInvoiceLine) });
        });

        app.MapGet("/catalog/categories", (IProductRepository products) => Results.Ok(new
        {
            categories = products.GetCategories(true).Select(category => new
            {
                id = category.Id,
                externalId = category.ExternalId,
                name = category.Name
            })
        }));

        app.MapGet("/catalog/products", (string? categoryId, IProductRepository products) =>
        {
            // A numeric value is used as the category id. Anything else, including null, becomes 0
            // for the repository call.
            var numericCategoryId = int.TryParse(categoryId, out var parsedCategoryId) ? parsedCategoryId : 0;
            IReadOnlyList<Product> items = products.GetByCategory(numericCategoryId, true);
            // A non-numeric value is then treated as a category external id and matched
            // case-insensitively. "0" also takes this filter, because the check tests the parsed
            // value, not whether parsing succeeded.
            if (!string.IsNullOrWhiteSpace(categoryId) && numericCategoryId == 0)
            {
                items = items
                    .Where(product => string.Equals(product.CategoryExternalId, categoryId, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            return Results.Ok(new
            {
                products = items.Select(product => new
                {
                    id = product.Id,
                    externalId = product.ExternalId,
                    name = product.Name,
                    unitName = product.UnitName,
                    price = product.Price,
                    productType = product.ProductType,
                    productTypeName = product.ProductTypeName,
                    categoryId = product.CategoryId,
                    categoryExternalId = product.CategoryExternalId,
                    categoryName = product.CategoryName
                })
            });
        });

        app.MapPost("/orders/open-table", async (
            OpenTableApiRequest request,
            HttpContext context,
            OrderMutationService mutations,
            IOrderRepository orders,
            DbConnectionFactory db,
            FirebirdSchemaResolver schemaResolver,
            CancellationToken cancellationToken) =>
        {
            // The external table id wins when both are given. Either is trimmed, and blank input
            // becomes an empty string that is rejected below.
            var tableId = PreferNonEmpty(request.TableExternalId, request.TableId);
            if (string.IsNullOrWhiteSpace(tableId))
            {
                return Results.Json(
                    new { ok = false, error = "invalid_table_id" },
                    statusCode: StatusCodes.Status400BadRequest);
            }

            // The user comes from the token claims. A missing or non-numeric uid claim becomes
            // user id 0.
            var user = GetRequestUser(context);
            try
            {
                var orderId = await mutations.OpenTableAsync(
                    new OpenTableRequest(tableId, user.UserId, user.ExternalId, request.Note, true),
                    cancellationToken);
                return Results.Ok(new
                {
                    ok = true,
                    orderId,
                    order = ToMobileOrder(db, schemaResolver, orders, orderId)
                });
            }
            catch (Exception ex)
            {
                return ToErrorResult(ex);
            }
        });

        app.MapGet("/orders/by-table/{tableId}", (
            string tableId,
            IOrderRepository orders,
            DbConnectionFactory db,
            FirebirdSchemaResolver schemaResolver) =>
        {
            // Looks up the open order for the table id given in the route. A table with no open
            // order gets 404.
            var order = orders.GetOpenOrder(tableId);
            if (order == null)
            {
                return Results.Json(
                    new { ok = false, error = "not_found" },
                    statusCode: StatusCodes.Status404NotFound);
            }

            return Results.Ok(new
            {
                orderId = order.Id,
                order = ToMobileOrder(db, schemaResolver, orders, order.Id)
            });
        });

        app.MapGet("/orders/{orderId}/version", (string orderId, DbConnectionFactory db, FirebirdSchemaResolver schemaResolver) =>
        {
            // ToMobileTableStatus gives the compact version object that clients poll to notice
            // changes, or null when the order row does not exist.
            var version = ToMobileTableStatus(db, schemaResolver, orderId);
            if (version != null)
            {
                return Results.Ok(version);
            }

            return Results.Json(
                new { ok = false, error = "not_found" },
                statusCode: StatusCodes.Status404NotFound);
        });

        app.MapGet("/orders/{orderId}", (
            string orderId,
            IOrderRepository orders,
            DbConnectionFactory db,
            FirebirdSchemaResolver schemaResolver) =>
        {
            // ToMobileOrder returns null only for a blank id or a missing row; database errors
            // propagate as an unhandled exception.
            var order = ToMobileOrder(db, schemaResolver, orders, orderId);
            if (order != null)
            {
                return Results.Ok(order);
            }

            return Results.Json(
                new { ok = false, error = "not_found" },
                statusCode: StatusCodes.Status404NotFound);
        });

        app.MapPatch("/orders/{orderId}/note", async (
            string orderId,
            UpdateOrderNoteApiRequest request,
            OrderMutationService mutations,
            DbConnectionFactory db,
            FirebirdSchemaResolver schemaResolver,
            CancellationToken cancellationToken) =>
        {
            try
            {
                await mutations.UpdateNoteAsync(orderId, request.Note, cancellationToken);
                // After a note change only the version object is returned, not the full order.
                return Results.Ok(ToMobileTableStatus(db, schemaResolver, orderId));
            }
            catch (Exception ex)
            {
                return ToErrorResult(ex);
            }
        });

        app.MapPost("/orders/{orderId}/lines", async (
            string orderId,
            AddOrderLineApiRequest request,
            HttpContext context,
            OrderMutationService mutations,
            IOrderRepository orders,
            DbConnectionFactory db,
            FirebirdSchemaResolver schemaResolver,
            CancellationToken cancellationToken) =>
        {
            // Product id and name must be present and quantity must be positive. A unit price of 0
            // is allowed, a negative one is not.
            if (string.IsNullOrWhiteSpace(request.ProductId) ||
                string.IsNullOrWhiteSpace(request.ProductName) ||
                request.Quantity <= 0m ||
                request.UnitPrice < 0m)
            {
                return Results.Json(
                    new { ok = false, error = "invalid_line" },
                    statusCode: StatusCodes.Status400BadRequest);
            }

            var user = GetRequestUser(context);
            try
            {
                // Product id and name are trimmed before storage, and the line is attributed to
                // the caller's external user id.
                var result = await mutations.AddLineAsync(new OrderLine
                {
                    OrderId = orderId,
                    ProductId = request.ProductId.Trim(),
                    ProductName = request.ProductName.Trim(),
                    Quantity = request.Quantity,
                    UnitPrice = request.UnitPrice,
                    Note = request.Note,
                    UserExternalId = user.ExternalId
                }, cancellationToken);
                // The response carries the mutation result, a fresh version object and the full
                // order, each read after the change.
                return Results.Ok(ToMutationResponse(
                    result,
                    ToMobileTableStatus(db, schemaResolver, orderId),
                    ToMobileOrder(db, schemaResolver, orders, orderId)));
            }
            catch (Exception ex)
            {
                return ToErrorResult(ex);
            }
        });

        app.MapPatch("/orders/{orderId}/lines/{lineId}", async (
            string orderId,
            string lineId,
            UpdateOrderLineApiRequest request,
            OrderMutationService mutations,
            IOrderRepository orders,
            DbConnectionFactory db,
            FirebirdSchemaResolver schemaResolver,
            IKitchenPrintStateRepository kitchenPrintState,
            PrinterProfileStore printerProfiles,
            PrintServiceFacade printer,
            HttpContext httpContext,
            CancellationToken cancellationToken) =>
        {
            try
            {
                // A cancel ticket is considered only when the client asks for it and sends a new
                // quantity. A note-only edit never prints a cancel ticket.
                var cancellation = await PrepareKitchenCancellationAsync(
                    orderId,
                    db,
                    schemaResolver,
                    orders,
                    kitchenPrintState,
                    printerProfiles,
                    printer,
                    httpContext,
                    request.PrintCancelToKitchen == true && request.Quantity.HasValue,
                    request.CancelNote,
                    lineId,
                    request.Quantity,
                    cancellationToken);
                if (!cancellation.Ok)
                {
                    return cancellation.ErrorResult;
                }

                // Runs only after any cancel ticket has been printed. A failed cancel print
                // returns above before the line is changed.
                var result = await mutations.UpdateLineAsync(
                    new UpdateLineRequest(orderId, lineId, request.Quantity, request.Note, null),
                    cancellationToken);
                // The cancellation is recorded only after the update succeeded, so a rejected
                // update leaves the kitchen state as it was.
                RecordKitchenCancellation(kitchenPrintState, cancellation.Records);
                return Results.Ok(ToMutationResponse(
                    result,
                    ToMobileTableStatus(db, schemaResolver, orderId),
                    ToMobileOrder(db, schemaResolver, orders, orderId)));
            }
            catch (Exception ex)
            {
                return ToErrorResult(ex);
            }
        });

        app.MapDelete("/orders/{orderId}/lines/{lineId}", async (
            string orderId,
            string lineId,
            OrderMutationService mutations,
            IOrderRepository orders,
            DbConnectionFactory db,
            FirebirdSchemaResolver schemaResolver,
            IKitchenPrintStateRepository kitchenPrintState,
            PrinterProfileStore printerProfiles,
            PrintServiceFacade printer,
            HttpContext httpContext,
            CancellationToken cancellationToken) =>
            await RemoveOrderLineAsync(orderId, lineId, mutations, orders, db, schemaResolver, kitchenPrintState, printerProfiles, printer, httpContext, cancellationToken));

        app.MapPost("/orders/{orderId}/lines/{lineId}/cancel", async (
            string orderId,
            string lineId,
            OrderMutationService mutations,
            IOrderRepository orders,
            DbConnectionFactory db,
            FirebirdSchemaResolver schemaResolver,
            IKitchenPrintStateRepository kitchenPrintState,
            PrinterProfileStore printerProfiles,
            PrintServiceFacade printer,
            HttpContext httpContext,
            CancellationToken cancellationToken) =>
            await RemoveOrderLineAsync(orderId, lineId, mutations, orders, db, schemaResolver, kitchenPrintState, printerProfiles, printer, httpContext, cancellationToken));

        app.MapPost("/orders/{orderId}/cancel", async (
            string orderId,
            OrderMutationService mutations,
            IOrderRepository orders,
            DbConnectionFactory db,
            FirebirdSchemaResolver schemaResolver,
            IKitchenPrintStateRepository kitchenPrintState,
            PrinterProfileStore printerProfiles,
            PrintServiceFacade printer,
            HttpContext httpContext,
            CancellationToken cancellationToken) =>
        {
            try
            {
                // The optional body is read by hand because the route declares no body parameter.
                // An empty or malformed body means no cancel ticket.
                var cancelRequest = await ReadKitchenCancelRequestAsync(httpContext).ConfigureAwait(false);
                // A null line id and a null new quantity make the preparation cover every line of
                // the order as a full cancel.
                var cancellation = await PrepareKitchenCancellationAsync(
                    orderId,
                    db,
                    schemaResolver,
                    orders,
                    kitchenPrintState,
                    printerProfiles,
                    printer,
                    httpContext,
                    cancelRequest.PrintCancelToKitchen.GetValueOrDefault(),
                    cancelRequest.CancelNote,
                    null,
                    null,
                    cancellationToken);
                if (!cancellation.Ok)
                {
                    return cancellation.ErrorResult;
                }

                // The order is cancelled only after any cancel ticket has printed, and the printed
                // lines are recorded as cancelled afterwards.
                await mutations.CancelOrderAsync(orderId, cancellationToken);
                RecordKitchenCancellation(kitchenPrintState, cancellation.Records);
                return Results.Ok(new { ok = true, orderId });
            }
            catch (Exception ex)
            {
                return ToErrorResult(ex);
            }
        });

        app.MapPost("/orders/{orderId}/transfer", async (
            string orderId,
            TransferOrderApiRequest request,
            OrderMutationService mutations,
            DbConnectionFactory db,
            FirebirdSchemaResolver schemaResolver,
            CancellationToken cancellationToken) =>
        {
            var targetTableId = PreferNonEmpty(request.TargetTableExternalId, request.TargetTableId);
            if (string.IsNullOrWhiteSpace(targetTableId))
            {
                return Results.Json(
                    new { ok = false, error = "invalid_table_id" },
                    statusCode: StatusCodes.Status400BadRequest);
            }

            try
            {
                var result = await mutations.MoveTableAsync(new MoveTableRequest(orderId, targetTableId), cancellationToken);
                // The version object is read for the same order id after the move; the full order
                // is not included.
                return Results.Ok(ToMutationResponse(result, ToMobileTableStatus(db, schemaResolver, orderId), null));
            }
            catch (Exception ex)
            {
                return ToErrorResult(ex);
            }
        });

        app.MapPost("/orders/{orderId}/split", async (
            string orderId,
            SplitOrderApiRequest request,
            HttpContext context,
            OrderMutationService mutations,
            DbConnectionFactory db,
            FirebirdSchemaResolver schemaResolver,
            CancellationToken cancellationToken) =>
        {
            var targetTableId = PreferNonEmpty(request.TargetTableExternalId, request.TargetTableId);
            // A split needs a target table and at least one line id. A null or empty list gets 400
            // before the service runs.
            if (string.IsNullOrWhiteSpace(targetTableId) || request.LineIds == null || request.LineIds.Length == 0)
            {
                return Results.Json(
                    new { ok = false, error = "invalid_split" },
                    statusCode: StatusCodes.Status400BadRequest);
            }

            var user = GetRequestUser(context);
            try
            {
                var result = await mutations.SplitOrderAsync(
                    new SplitOrderRequest(orderId, targetTableId, request.LineIds, user.UserId, user.ExternalId),
                    cancellationToken);
                // The version object is built for the order id returned by the service, not the
                // route id, so the client sees the order the service reports.
                return Results.Ok(ToMutationResponse(result, ToMobileTableStatus(db, schemaResolver, result.OrderId), null));
            }
            catch (Exception ex)
            {
                return ToErrorResult(ex);
            }
        });

        app.MapPost("/orders/{orderId}/merge", async (
            string orderId,
            MergeOrderApiRequest request,
            OrderMutationService mutations,
            DbConnectionFactory db,
            FirebirdSchemaResolver schemaResolver,
            CancellationToken cancellationToken) =>
        {
            if (string.IsNullOrWhiteSpace(request.TargetOrderId))
            {
                return Results.Json(
                    new { ok = false, error = "invalid_target_order" },
                    statusCode: StatusCodes.Status400BadRequest);
            }

            try
            {
                var result = await mutations.MergeOrderAsync(
                    new MergeOrderRequest(orderId, request.TargetOrderId.Trim()),
                    cancellationToken);
                // As with split, the version object follows the order id in the result rather than
                // the route's source order.
                return Results.Ok(ToMutationResponse(result, ToMobileTableStatus(db, schemaResolver, result.OrderId), null));
            }
            catch (Exception ex)
            {
                return ToErrorResult(ex);
            }
        });

        app.MapPost("/orders/{orderId}/pay", async (
            string orderId,
            PayOrderApiRequest request,
            HttpContext context,
            PaymentService payments,
            IdempotencyService idempotency,
            CancellationToken cancellationToken) =>
        {
            // The key is required because the payment service and the income record below both
            // depend on it for replays.
            if (string.IsNullOrWhiteSpace(request.IdempotencyKey))
            {
                return Results.Json(
                    new { ok = false, error = "idempotency_key_required" },
                    statusCode: StatusCodes.Status400BadRequest);
            }

            // A missing payments array is mapped as an empty list, which passes mapping; the first
            // line with an unknown method or a non-positive amount stops with 400.
            if (!TryMapPayments(request.Payments ?? Array.Empty<PaymentApiLine>(), out var paymentLines, out var paymentError))
            {
                return Results.Json(
                    new { ok = false, error = paymentError },
                    statusCode: StatusCodes.Status400BadRequest);
            }

            var user = GetRequestUser(context);
            // A retry with the same key returns the stored result; its income is already recorded.
            var replay = idempotency.TryGet<PaymentResult>(request.IdempotencyKey.Trim(), out _);
            // The replay flag is taken before processing; the value stored under the key is not
            // used here, only whether one exists.
            try
            {
                // The key is trimmed for the payment request, matching the trimmed key used for
                // the replay check.
                var result = await payments.ProcessPaymentAsync(
                    new ProcessPaymentRequest(
                        orderId,
                        paymentLines,
                        request.DiscountAmount,
                        request.IdempotencyKey.Trim(),
                        request.CashReceived,
                        TryReadShopSettings()),
                    cancellationToken);

                string? incomeWarning = null;
                try
                {
                    // Income is recorded only on the first processing of a key, so a retried
                    // payment with the same key does not add a second income entry.
                    if (!replay) payments.RecordIncome($"Thu tien order {orderId} - {DateTime.Now:dd/MM HH:mm}", result.Total, user.UserId);
                }
                catch (Exception ex)
                {
                    // An income failure does not fail the payment, which has already been
                    // processed; its message is returned as incomeWarning.
                    incomeWarning = ex.Message;
                }

                return Results.Ok(new
                {
                    ok = true,
                    orderId = result.OrderId,
                    invoiceId = result.OrderId,
                    subtotal = result.Subtotal,
                    total = result.Total,
                    discountAmount = result.DiscountAmount,
                    discountNote = result.DiscountNote,
                    eligibleDiscountSubtotal = result.EligibleDiscountSubtotal,
                    discountPercent = result.DiscountPercent,
                    paidAmount = result.PaidAmount,
                    cashReceived = result.CashReceived,
                    changeAmount = result.ChangeAmount,
                    paidAt = result.PaidAt,
                    payments = result.Payments.Select(payment => new
                    {
                        method = ToPaymentMethodName(payment.Method),
                        amount = payment.Amount
                    }),
                    incomeWarning
                });
            }
            catch (Exception ex)
            {
                return ToErrorResult(ex);
            }
        });

        app.MapPost("/orders/{orderId}/print/bill", (
            string orderId,
            HttpContext context,
            IOrderRepository orders,
            DbConnectionFactory db,
            FirebirdSchemaResolver schemaResolver,
            IKitchenPrintStateRepository kitchenPrintState,
            PrinterProfileStore printerProfiles,
            PrintServiceFacade printer,
            CancellationToken cancellationToken) =>
            PrintOrderAsync(orderId, PrintJobType.Bill, context, orders, db, schemaResolver, kitchenPrintState, printerProfiles, printer, cancellationToken));

        app.MapPost("/orders/{orderId}/print/kitchen", (
            string orderId,
            HttpContext context,
            IOrderRepository orders,
            DbConnectionFactory db,
            FirebirdSchemaResolver schemaResolver,
            IKitchenPrintStateRepository kitchenPrintState,
            PrinterProfileStore printerProfiles,
            PrintServiceFacade printer,
            CancellationToken cancellationToken) =>
            PrintOrderAsync(orderId, PrintJobType.Kitchen, context, orders, db, schemaResolver, kitchenPrintState, printerProfiles, printer, cancellationToken));

        app.MapPost("/orders/{orderId}/print/bar", (
            string orderId,
            HttpContext context,
            IOrderRepository orders,
            DbConnectionFactory db,
            FirebirdSchemaResolver schemaResolver,
            IKitchenPrintStateRepository kitchenPrintState,
            PrinterProfileStore printerProfiles,
            PrintServiceFacade printer,
            CancellationToken cancellationToken) =>
            PrintOrderAsync(orderId, PrintJobType.Bar, context, orders, db, schemaResolver, kitchenPrintState, printerProfiles, printer, cancellationToken));

        app.MapPost("/orders/{orderId}/print/cup-label", (
            string orderId,
            HttpContext context,
            IOrderRepository orders,
            DbConnectionFactory db,
            FirebirdSchemaResolver schemaResolver,
            IKitchenPrintStateRepository kitchenPrintState,
            PrinterProfileStore printerProfiles,
            PrintServiceFacade printer,
            CancellationToken cancellationToken) =>
            PrintOrderAsync(orderId, PrintJobType.CupLabel, context, orders, db, schemaResolver, kitchenPrintState, printerProfiles, printer, cancellationToken));

        app.MapPost("/auth/login", (
            LoginRequest request,
            HttpContext context,
            IUserRepository users,
            AuthService auth,
            LoginRateLimiter limiter) =>
        {
            // Rate limiting is keyed by client IP. Connections with no remote address share the
            // single key "unknown".
            var clientIp = context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
            if (limiter.IsBlocked(clientIp))
            {
                return Results.Json(
                    new { ok = false, error = "rate_limited" },
                    statusCode: StatusCodes.Status429TooManyRequests);
            }

            var username = request.Username?.Trim() ?? string.Empty;
            var password = request.Password ?? string.Empty;
            // A blank username counts as a failed attempt, so empty submissions also move the
            // caller toward the limit.
            if (string.IsNullOrWhiteSpace(username))
            {
                limiter.RecordFailure(clientIp);
                return Results.Json(
                    new { ok = false, error = "unauthorized" },
                    statusCode: StatusCodes.Status401Unauthorized);
            }

            // Any authentication failure gives the same 401 body, so the response does not show
            // whether the username exists.
            var user = users.Authenticate(username, password);
            if (user == null)
            {
                limiter.RecordFailure(clientIp);
                return Results.Json(
                    new { ok = false, error = "unauthorized" },
                    statusCode: StatusCodes.Status401Unauthorized);
            }

            // A successful login is reported to the limiter before the tokens are issued.
            limiter.RecordSuccess(clientIp);
            var tokens = auth.Issue(user);
            return Results.Ok(new
            {
                ok = true,
                accessToken = tokens.AccessToken,
                refreshToken = tokens.RefreshToken,
                expiresIn = tokens.ExpiresIn,
                expiresAt = tokens.ExpiresAt
            });
        });

        app.MapPost("/auth/refresh", (RefreshTokenRequest request, AuthService auth) =>
        {
            // A missing refresh token is passed as an empty string and fails validation. A valid
            // refresh returns a new access token but no new refresh token.
            var result = auth.Refresh(request.RefreshToken ?? string.Empty);
            if (!result.IsValid)
            {
                return Results.Json(
                    new { ok = false, error = "unauthorized" },
                    statusCode: StatusCodes.Status401Unauthorized);
            }

            return Results.Ok(new
            {
                ok = true,
                accessToken = result.AccessToken,
                expiresIn = result.ExpiresIn,
                expiresAt = result.ExpiresAt
            });
        });

        app.MapPost("/auth/logout", (LogoutRequest request, AuthService auth) =>
        {
            // Logout always answers ok, whether or not the token was known.
            auth.Revoke(request.RefreshToken ?? string.Empty);
            return Results.Ok(new { ok = true });
        });

        app.MapGet("/license/status", async (MobileLicenseService licenses, CancellationToken cancellationToken) =>
        {
            // ok mirrors whether the license allows use. The response is 200 even when it does
            // not.
            var status = await licenses.GetStatusAsync(cancellationToken);
            return Results.Ok(new
            {
                ok = status.IsAllowed,
                status = status.Status,
                licenseId = status.LicenseId,
                edition = status.Edition,
                expiresAt = status.ExpiresAt,
                hardwareId = status.HardwareId,
                message = status.Message
            });
        });

        app.MapPost("/license/activate", async (
            ActivateLicenseRequest request,
            MobileLicenseService licenses,
            CancellationToken cancellationToken) =>
        {
            // Missing key or hardware id are passed as empty strings. A license that does not
            // allow use gives 400 with the status and message.
            var status = await licenses.ActivateAsync(
                request.LicenseKey ?? string.Empty,
                request.HardwareId ?? string.Empty,
                cancellationToken);
            if (!status.IsAllowed)
            {
                return Results.Json(
                    new
                    {
                        ok = false,
                        error = "license_invalid",
                        status = status.Status,
                        message = status.Message,
                        hardwareId = status.HardwareId
                    },
                    statusCode: StatusCodes.Status400BadRequest);
            }

            return Results.Ok(new
            {
                ok = true,
                license = new
                {
                    status = status.Status,
                    licenseId = status.LicenseId,
                    edition = status.Edition,
                    expiresAt = status.ExpiresAt,
                    hardwareId = status.HardwareId,
                    message = status.Message
                }
            });
        });

        app.MapPost("/license/claim", async (
            ClaimLicenseRequest request,
            MobileLicenseService licenses,
            CancellationToken cancellationToken) =>
        {
            // Claim works like activate but sends only the hardware id.
            var status = await licenses.ClaimAsync(request.HardwareId ?? string.Empty, cancellationToken);
            if (!status.IsAllowed)
            {
                return Results.Json(
                    new
                    {
                        ok = false,
                        error = "license_invalid",
                        status = status.Status,
                        message = status.Message,
                        hardwareId = status.HardwareId
                    },
                    statusCode: StatusCodes.Status400BadRequest);
            }

            return Results.Ok(new
            {
                ok = true,
                license = new
                {
                    status = status.Status,
                    licenseId = status.LicenseId,
                    edition = status.Edition,
                    expiresAt = status.ExpiresAt,
                    hardwareId = status.HardwareId,
                    message = status.Message
                }
            });
        });

        // With the desktop UI the host is started without blocking, the UI runs on its own STA
        // thread, and the process then waits for shutdown.
        if (ApiDesktopHost.ShouldShowUi(args))
        {
            var displayUrl = ApiDesktopHost.ResolveDisplayUrl(bindAddress, startupOptions.Port);
            await app.StartAsync();
            // The UI gets a delegate for live database checks and the host's StopApplication, so
            // closing it from the UI stops the web host and lets WaitForShutdownAsync return.
            ApiDesktopHost.RunOnStaThread(new ApiDesktopHostOptions(
                displayUrl,
                bindAddress.ToString(),
                startupOptions.Port,
                Path.Combine(AppContext.BaseDirectory, "logs"),
                () => IsDatabaseConnected(app.Services.GetRequiredService<DbConnectionFactory>()),
                app.Lifetime.StopApplication,
                ApiDesktopHost.ShouldStartHidden(args)));
            await app.WaitForShutdownAsync();
        }
        else
        {
            // Without the UI, Run blocks until the host stops, as a console or Windows service.
            app.Run();
        }
    }

    /// <summary>
    /// The mobile API hosts real POS order mutations. Bind to the configured LAN IP
    /// so no other network interface can answer on the API port.
    /// </summary>
    internal static System.Net.IPAddress ResolveBindAddress(string value)
    {
        // Null or blank values also fail TryParse, so a missing BindIp stops startup here.
        if (!System.Net.IPAddress.TryParse(value, out var bindAddress))
        {
            throw new InvalidOperationException(
                $"Invalid WelmeDexApi:BindIp value: {value}");
        }

        return bindAddress;
    }
    /// <summary>
    /// Reads the agent port set during setup so WelmeDex.Mobile.Api uses the same
    /// value. This prevents Windows Firewall ports from drifting away from the
    /// API actually listening on Kestrel.
    /// Ví dụ:
    /// 1. appsettings WelmeDexApi:Port = 5288
    /// 2. agent-config ApiPort = 5300
    /// 3. ApplyAgentPortOverride(options) sẽ override Port -> 5300 nếu hợp lệ.
    /// </summary>
    internal static void ApplyAgentPortOverride(WelmeDexApiOptions options)
    {
        // No agent config file means the appsettings values stand unchanged.
        var path = GetAgentConfigFilePath();
        if (!File.Exists(path)) return;

        try
        {
            var json = File.ReadAllText(path);
            // Web defaults make property matching case-insensitive, so "apiPort" and "ApiPort"
            // both bind.
            var agentConfig = JsonSerializer.Deserialize<AgentConfigFile>(
                json,
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
            if (agentConfig == null) return;

            if (!string.IsNullOrWhiteSpace(agentConfig.BindIp))
            {
                // A non-blank agent BindIp replaces the configured one before ResolveBindAddress
                // parses it.
                options.BindIp = agentConfig.BindIp.Trim();
            }

            // ApiPort wins when positive, else Port is used. With ApiPort 0 and Port 5300 the
            // result is 5300; with ApiPort 70000 the range check fails and the configured port
            // stays, because Port is not consulted.
            var port = agentConfig.ApiPort > 0 ? agentConfig.ApiPort : agentConfig.Port;
            if (port is >= 1 and <= 65535)
            {
                options.Port = port;
            }
        }
        catch
        {
            // Startup still works with appsettings.json if agent-config is corrupt.
        }
    }

    internal static string GetConfigDirectory()
    {
        // The WELMEDEX_CONFIG_DIR environment variable redirects the agent config and shop
        // settings files; otherwise they are under the user's local application data folder.
        var configured = Environment.GetEnvironmentVariable("WELMEDEX_CONFIG_DIR");
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return Path.GetFullPath(configured.Trim());
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WelmeDex");
    }

    internal static string GetAgentConfigFilePath()
    {
        return Path.Combine(GetConfigDirectory(), "agent-config.json");
    }

    internal static string GetShopConfigFilePath()
    {
        return Path.Combine(GetConfigDirectory(), "shop.json");
    }
    /// <summary>
    /// Uu tien duong dan DB: DatabasePath cau hinh -> autoconnect.txt -> DB/DEMO.FDB canh file chay.
    /// </summary>
    internal static string ResolveDatabasePath(string configuredPath)
    {
        string path;
        // A configured path wins and is not checked for existence. Without one, the first existing
        // database named by an autoconnect file is used, else DB/DEMO.FDB beside the executable.
        if (string.IsNullOrWhiteSpace(configuredPath))
        {
            path = ResolveAutoConnectDatabasePath() ??
                   Path.Combine(AppContext.BaseDirectory, "DB", "DEMO.FDB");
        }
        else
        {
            path = configuredPath.Trim();
        }

        // Environment variables are expanded and the result made absolute, so
        // "%ProgramData%\X\a.fdb" or a relative path becomes a full path.
        return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path));
    }

    internal static string? ResolveAutoConnectDatabasePath()
    {
        // Candidates are tried in order, and the first one naming an existing database file wins.
        foreach (var configPath in EnumerateAutoConnectFileCandidates())
        {
            var databasePath = ReadAutoConnectDatabasePath(configPath);
            if (!string.IsNullOrWhiteSpace(databasePath)) return databasePath;
        }
        return null;
    }

    /// <summary>
    /// Cac vi tri autoconnect.txt theo thu tu uu tien.
    /// </summary>
    internal static IEnumerable<string> EnumerateAutoConnectFileCandidates()
    {
        var configured = Environment.GetEnvironmentVariable("WELMEDEX_CONFIG_DIR");
        if (!string.IsNullOrWhiteSpace(configured))
        {
            yield return Path.Combine(Path.GetFullPath(configured.Trim()), "autoconnect.txt");
        }

        // BaseDirectory ends with a separator, and Directory.GetParent on such a path returns the
        // folder itself. Trimming it makes this the real parent folder.
        var parent = Directory.GetParent(Path.GetFullPath(AppContext.BaseDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))?.FullName;
        if (!string.IsNullOrWhiteSpace(parent))
        {
            yield return Path.Combine(parent, "Config", "autoconnect.txt");
        }

        // Candidates are yielded in order: env config dir, parent's Config folder, the
        // executable's Config folder, then local application data.
        yield return Path.Combine(AppContext.BaseDirectory, "Config", "autoconnect.txt");
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WelmeDex",
            "autoconnect.txt");
    }

    internal static string? ReadAutoConnectDatabasePath(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            // The file holds one path; surrounding whitespace and a pair of quotes are stripped,
            // so "\"C:\\db\\a.fdb\"" becomes C:\db\a.fdb.
            var databasePath = File.ReadAllText(path).Trim().Trim('"');
            databasePath = Environment.ExpandEnvironmentVariables(databasePath);

            // A path that does not exist is treated like an absent file, so the next candidate is
            // tried.
            return File.Exists(databasePath) ? databasePath : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Tra ve true neu co the tao connection va query RDB$DATABASE thanh cong.
    /// Ví dụ: db.CreateConnection() -> mo() -> query-> return true.
    /// </summary>
    internal static bool IsDatabaseConnected(DbConnectionFactory db)
    {
        try
        {
            using var connection = db.CreateConnection();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT 1 FROM RDB$DATABASE";

            // Any failure, from opening the connection to the query, is reported as false rather
            // than thrown.
            return Convert.ToInt32(command.ExecuteScalar()) == 1;
        }
        catch
        {
            return false;
        }
    }

    internal static object ToMobileTable(TableSummary table)
    {
        // hasOrder is derived from a non-blank order id instead of being stored separately.
        return new
        {
            tableExternalId = table.TableExternalId,
            tableId = table.TableId,
            tableName = table.TableName,
            zoneExternalId = table.ZoneExternalId,
            zoneId = table.ZoneId,
            hasOrder = !string.IsNullOrWhiteSpace(table.OrderId),
            orderId = table.OrderId,
            occupiedAt = table.OccupiedAt,
            total = table.Total
        };
    }

    internal static object ToMobileInvoiceSummary(InvoiceSummary invoice)
    {
        return new
        {
            orderId = invoice.OrderId,
            tableName = invoice.TableName,
            discount = invoice.Discount,
            total = invoice.Total,
            startTime = invoice.StartTime,
            endTime = invoice.EndTime,
            businessDate = invoice.BusinessDate,
            cashierName = invoice.CashierName
        };
    }

    internal static object ToMobileInvoiceLine(InvoiceLine line)
    {
        return new
        {
            orderLineId = line.Id,
            orderId = line.OrderId,
            productId = line.ProductId,
            productName = line.ProductName,
            quantity = line.Quantity,
            unitName = line.UnitName,
            unitPrice = line.UnitPrice,
            lineTotal = line.LineTotal,
            note = line.Note
        };
    }

    /// <summary>
    /// Doc modified_at/created_at tu TDONHANG.
    /// Tra ve null neu order khong tim thay hoac khong co timestamp.
    /// </summary>
    internal static DateTime? TryGetOrderVersion(DbConnectionFactory db, FirebirdSchemaResolver schemaResolver, string orderId)
    {
        // A blank order id returns null without touching the database.
        if (string.IsNullOrWhiteSpace(orderId)) return null;

        try
        {
            using var connection = db.CreateConnection();
            var schema = schemaResolver.ResolveOrder(connection);
            // The modified column is preferred; tables without one fall back to the creation
            // timestamp.
            var versionExpression = schema.ModifiedColumn ?? schema.CreatedAtColumn;
            using var command = connection.CreateCommand();
            // Column names come from the schema resolver and are interpolated; only the id is a
            // parameter. Casting the key to VARCHAR(100) lets a text id match numeric and text
            // keys alike.
            command.CommandText = $"""
                SELECT FIRST 1 {versionExpression}
                FROM TDONHANG
                WHERE CAST({schema.IdColumn} AS VARCHAR(100)) = @id
                """;
            command.Parameters.Add("@id", FirebirdSql.Data.FirebirdClient.FbDbType.VarChar).Value = orderId.Trim();

            // The as-cast yields null for a missing row, a database null or a non-DateTime value;
            // errors are also null.
            return command.ExecuteScalar() as DateTime?;
        }
        catch
        {
            return null;
        }
    }

    internal static object DescribePrinterRole(
        string role,
        PrintRouteTarget route,
        IReadOnlyList<PrinterProfile> profiles,
        ISet<string> installedPrinters)
    {
        // The route's printer id is matched first, then the default profile, then the first
        // profile; with no profiles at all the role reports a null id and empty names.
        var profile = profiles.FirstOrDefault(item => string.Equals(item.Id, route.PrinterId, StringComparison.OrdinalIgnoreCase))
                      ?? profiles.FirstOrDefault(item => item.IsDefault)
                      ?? profiles.FirstOrDefault();
        return new
        {
            role,
            enabled = route.IsEnabled,
            printerId = profile?.Id,
            profileName = profile?.Name ?? string.Empty,
            printerName = profile?.PrinterName ?? string.Empty,
            online = profile != null && route.IsEnabled && IsPrinterReachable(profile, installedPrinters)
        };
    }

    internal static bool IsPrinterReachable(PrinterProfile profile, ISet<string> installedPrinters)
    {
        // Windows printers are checked against the installed queue names, which are empty off
        // Windows. Unknown connection types count as offline.
        return profile.ConnectionType switch
        {
            PrinterConnectionType.Windows => !string.IsNullOrWhiteSpace(profile.PrinterName) &&
                                             installedPrinters.Contains(profile.PrinterName.Trim()),
            PrinterConnectionType.Network => CanConnectTcp(profile.IpAddress, profile.Port),
            PrinterConnectionType.Serial => !string.IsNullOrWhiteSpace(profile.SerialPort),
            _ => false
        };
    }

    internal static bool CanConnectTcp(string? host, int port)
    {
        // A blank host or non-positive port is offline without any network attempt.
        if (string.IsNullOrWhiteSpace(host) || port <= 0) return false;

        try
        {
            using var client = new TcpClient();
            // Waits at most 300 ms and blocks the request thread meanwhile. A timeout returns
            // false, and a refused or failed connection ends in the catch.
            return client.ConnectAsync(host.Trim(), port).Wait(TimeSpan.FromMilliseconds(300));
        }
        catch
        {
            return false;
        }
    }

    internal static string PreferNonEmpty(string? primary, string? fallback)
    {
        // Example: a blank primary with fallback " T5 " gives "T5"; a null fallback gives an empty
        // string.
        if (string.IsNullOrWhiteSpace(primary))
        {
            return (fallback ?? string.Empty).Trim();
        }

        return primary.Trim();
    }

    internal static (int UserId, string ExternalId) GetRequestUser(HttpContext context)
    {
        // The external id comes from the externalId claim, then the NameIdentifier claim, then
        // empty; the numeric id is 0 when uid is missing or not an integer.
        var userIdValue = context.User.FindFirst("uid")?.Value;
        var externalId = context.User.FindFirst("externalId")?.Value
                         ?? context.User.FindFirst(ClaimTypes.NameIdentifier)?.Value
                         ?? string.Empty;
        return (int.TryParse(userIdValue, out var userId) ? userId : 0, externalId);
    }

    internal static object ToMutationResponse(OrderMutationResult result, object? version, object? order = null)
    {
        // ok is always true here; errors never reach this method because callers return
        // ToErrorResult from their catch instead.
        return new
        {
            ok = true,
            orderId = result.OrderId,
            total = result.Total,
            modifiedAt = result.ModifiedAt,
            version,
            order
        };
    }

    internal static async Task<IResult> RemoveOrderLineAsync(
        string orderId,
        string lineId,
        OrderMutationService mutations,
        IOrderRepository orders,
        DbConnectionFactory db,
        FirebirdSchemaResolver schemaResolver,
        IKitchenPrintStateRepository kitchenPrintState,
        PrinterProfileStore printerProfiles,
        PrintServiceFacade printer,
        HttpContext httpContext,
        CancellationToken cancellationToken)
    {
        try
        {
            // The optional body is read from the request stream because the calling routes declare
            // no body parameter.
            var cancelRequest = await ReadKitchenCancelRequestAsync(httpContext).ConfigureAwait(false);
            // A null new quantity makes this a full cancel of the one line, limited to what was
            // already printed for it.
            var cancellation = await PrepareKitchenCancellationAsync(
                orderId,
                db,
                schemaResolver,
                orders,
                kitchenPrintState,
                printerProfiles,
                printer,
                httpContext,
                cancelRequest.PrintCancelToKitchen.GetValueOrDefault(),
                cancelRequest.CancelNote,
                lineId,
                null,
                cancellationToken);
            if (!cancellation.Ok)
            {
                return cancellation.ErrorResult;
            }

            // The line is removed only after any cancel ticket has printed, and the cancellation
            // is recorded after a successful removal.
            var result = await mutations.RemoveLineAsync(orderId, lineId, cancellationToken);
            RecordKitchenCancellation(kitchenPrintState, cancellation.Records);
            return Results.Ok(ToMutationResponse(
                result,
                ToMobileTableStatus(db, schemaResolver, orderId),
                ToMobileOrder(db, schemaResolver, orders, orderId)));
        }
        catch (Exception ex)
        {
            return ToErrorResult(ex);
        }
    }

    internal static bool TryMapPayments(
        PaymentApiLine[] input,
        out IReadOnlyList<PaymentLine> lines,
        out string error)
    {
        // An empty input array maps to an empty list and returns true; whether that is acceptable
        // is left to the payment service.
        var mapped = new List<PaymentLine>();
        foreach (var item in input)
        {
            if (!TryParsePaymentMethod(item.Method, out var method))
            {
                // On failure the out list is empty and the error code names the first bad line's
                // problem.
                lines = Array.Empty<PaymentLine>();
                error = "invalid_payment_method";
                return false;
            }

            if (item.Amount <= 0m)
            {
                lines = Array.Empty<PaymentLine>();
                error = "invalid_payment_amount";
                return false;
            }

            mapped.Add(new PaymentLine(method, item.Amount));
        }

        lines = mapped;
        error = string.Empty;
        return true;
    }

    internal static bool TryParsePaymentMethod(string? value, out PaymentMethod method)
    {
        // method is set up front because an out parameter must be assigned on every path; callers
        // must check the return value, not the method.
        method = PaymentMethod.Cash;
        // Matching is case-insensitive and ignores surrounding spaces, so " CASH " and "TienMat"
        // both map to cash.
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        switch (normalized)
        {
            case "cash":
            case "tienmat":
                return SetPaymentMethod(PaymentMethod.Cash, out method);
            case "card":
            case "the":
                return SetPaymentMethod(PaymentMethod.Card, out method);
            case "bank":
            case "transfer":
            case "chuyenkhoan":
                return SetPaymentMethod(PaymentMethod.Transfer, out method);
            default:
                // Any other value is accepted only as the integer of a defined enum member, so a
                // number with no matching member is rejected.
                if (int.TryParse(normalized, out var numeric) && Enum.IsDefined(typeof(PaymentMethod), numeric))
                {
                    return SetPaymentMethod((PaymentMethod)numeric, out method);
                }

                return false;
        }
    }

    internal static bool SetPaymentMethod(PaymentMethod value, out PaymentMethod method)
    {
        // Helper that assigns the out value and returns true, so each case in the switch stays one
        // line.
        method = value;
        return true;
    }

    internal static string ToPaymentMethodName(PaymentMethod method)
    {
        // Known methods get fixed lowercase names; any other member falls back to its enum name in
        // lower case.
        return method switch
        {
            PaymentMethod.Cash => "cash",
            PaymentMethod.Card => "card",
            PaymentMethod.Transfer => "transfer",
            _ => method.ToString().ToLowerInvariant()
        };
    }

    internal static object? ToMobileOrder(
        DbConnectionFactory db,
        FirebirdSchemaResolver schemaResolver,
        IOrderRepository orders,
        string orderId)
    {
        // A blank id returns null without a query. A missing row also returns null, but connection
        // or SQL errors propagate.
        if (string.IsNullOrWhiteSpace(orderId)) return null;

        using var connection = db.CreateConnection();
        var schema = schemaResolver.ResolveOrder(connection);
        // Optional columns the schema lacks are replaced by typed NULLs or 0, so the reader's
        // column positions stay fixed at eight.
        var noteSql = schema.NoteColumn == null ? "CAST(NULL AS VARCHAR(500))" : $"dh.{schema.NoteColumn}";
        var userSql = schema.UserIdColumn == null ? "CAST(NULL AS VARCHAR(100))" : $"CAST(dh.{schema.UserIdColumn} AS VARCHAR(100))";
        var totalSql = schema.TotalColumn == null ? "0" : $"COALESCE(dh.{schema.TotalColumn}, 0)";
        var versionSql = schema.ModifiedColumn == null ? $"dh.{schema.CreatedAtColumn}" : $"dh.{schema.ModifiedColumn}";
        using var command = connection.CreateCommand();
        command.CommandText = $"""
            SELECT FIRST 1
                CAST(dh.{schema.IdColumn} AS VARCHAR(100)),
                CAST(dh.{schema.TableFkColumn} AS VARCHAR(100)),
                dh.{schema.CreatedAtColumn},
                {noteSql},
                {userSql},
                {totalSql},
                dh.{schema.PaidColumn},
                {versionSql}
            FROM TDONHANG dh
            WHERE CAST(dh.{schema.IdColumn} AS VARCHAR(100)) = @id
            """;
        command.Parameters.Add("@id", FirebirdSql.Data.FirebirdClient.FbDbType.VarChar).Value = orderId.Trim();

        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;

        var id = reader.IsDBNull(0) ? orderId.Trim() : reader.GetString(0).Trim();
        // The paid flag is read as an integer; null counts as unpaid and any non-zero value as
        // paid.
        var paid = reader.IsDBNull(6) ? 0 : Convert.ToInt32(reader.GetValue(6));
        // Printed quantities come from a repository created on the spot over the same factory
        // rather than from the injected service.
        var printedQuantities = new KitchenPrintStateRepository(db).GetPrintedQuantities(id);
        var lines = orders.GetLines(id).Select(line =>
        {
            printedQuantities.TryGetValue(line.Id, out var printedQuantity);
            printedQuantity = Math.Max(0m, printedQuantity);
            // Example: quantity 3 with 1 printed gives pending 2, hasPrinted true and fullyPrinted
            // false; a negative or missing printed value counts as 0.
            var pendingQuantity = Math.Max(0m, line.Quantity - printedQuantity);
            return new
            {
                orderLineId = line.Id,
                productId = line.ProductId,
                productName = line.ProductName,
                quantity = line.Quantity,
                unitPrice = line.UnitPrice,
                lineTotal = line.LineTotal,
                productType = line.ProductType,
                note = line.Note,
                printedQuantity,
                pendingQuantity,
                fullyPrinted = line.Quantity > 0m && pendingQuantity == 0m,
                hasPrinted = printedQuantity > 0m
            };
        });

        return new
        {
            orderId = id,
            tableId = reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim(),
            createdAt = reader.IsDBNull(2) ? (DateTime?)null : reader.GetDateTime(2),
            note = reader.IsDBNull(3) ? null : reader.GetString(3).Trim(),
            userId = reader.IsDBNull(4) ? string.Empty : reader.GetString(4).Trim(),
            total = reader.IsDBNull(5) ? 0m : Convert.ToDecimal(reader.GetValue(5)),
            isPaid = paid != 0,
            modifiedAt = reader.IsDBNull(7) ? (DateTime?)null : reader.GetDateTime(7),
            lines
        };
    }

    internal static object? ToMobileTableStatus(DbConnectionFactory db, FirebirdSchemaResolver schemaResolver, string orderId)
    {
        // A blank id returns null without a query; database errors propagate to the caller.
        if (string.IsNullOrWhiteSpace(orderId)) return null;

        using var connection = db.CreateConnection();
        var schema = schemaResolver.ResolveOrder(connection);
        // The modified column is preferred, falling back to creation time, the same choice
        // TryGetOrderVersion makes.
        var versionExpression = schema.ModifiedColumn ?? schema.CreatedAtColumn;
        using var command = connection.CreateCommand();
        command.CommandText = $"""
            SELECT FIRST 1 {versionExpression}, {schema.PaidColumn}
            FROM TDONHANG
            WHERE CAST({schema.IdColumn} AS VARCHAR(100)) = @id
            """;
        command.Parameters.Add("@id", FirebirdSql.Data.FirebirdClient.FbDbType.VarChar).Value = orderId.Trim();

        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;

        var timestamp = reader.IsDBNull(0) ? (DateTime?)null : reader.GetDateTime(0);
        // The timestamp becomes UTC ticks as a numeric version clients can compare. A null
        // timestamp gives 0; a value of unspecified kind is treated as local time by
        // ToUniversalTime.
        var versionTicks = timestamp?
            .ToUniversalTime()
            .Ticks ?? 0;
        return new
        {
            orderId = orderId.Trim(),
            version = versionTicks,
            timestamp,
            isPaid = !reader.IsDBNull(1) && Convert.ToInt32(reader.GetValue(1)) != 0
        };
    }

    internal static IResult ToErrorResult(Exception ex)
    {
        // Typed exceptions are checked first; after that the mapping depends on message text, and
        // the first matching phrase decides the status.
        if (ex is OrderAlreadyOpenException occupied)
        {
            return Results.Json(
                new
                {
                    ok = false,
                    error = "table_occupied",
                    orderId = occupied.OrderId,
                    message = occupied.Message
                },
                statusCode: StatusCodes.Status409Conflict);
        }

        if (ex is OrderLockTimeoutException locked)
        {
            return Results.Json(
                new
                {
                    ok = false,
                    error = "order_locked",
                    orderId = locked.OrderId,
                    retryAfterSeconds = 2,
                    message = locked.Message
                },
                statusCode: StatusCodes.Status409Conflict);
        }

        // Argument errors become 400 before any message matching, so an ArgumentException whose
        // text contains "not found" still gives bad_request, not 404.
        if (ex is ArgumentException)
        {
            return Results.Json(
                new { ok = false, error = "bad_request", message = ex.Message },
                statusCode: StatusCodes.Status400BadRequest);
        }

        var message = ex.Message;
        // "Payment total mismatch" is checked before "not found", so a message containing both
        // gives 400.
        if (message.Contains("Payment total mismatch", StringComparison.OrdinalIgnoreCase))
        {
            return Results.Json(
                new { ok = false, error = "payment_total_mismatch", message },
                statusCode: StatusCodes.Status400BadRequest);
        }
        if (message.Contains("not found", StringComparison.OrdinalIgnoreCase))
        {
            return Results.Json(
                new { ok = false, error = "not_found", message },
                statusCode: StatusCodes.Status404NotFound);
        }
        if (message.Contains("lock conflict", StringComparison.OrdinalIgnoreCase))
        {
            return Results.Json(
                new { ok = false, error = "order_locked", retryAfterSeconds = 2, message },
                statusCode: StatusCodes.Status409Conflict);
        }
        if (message.Contains("already paid", StringComparison.OrdinalIgnoreCase))
        {
            return Results.Json(
                new { ok = false, error = "already_paid", message },
                statusCode: StatusCodes.Status409Conflict);
        }
        if (message.Contains("already has an open order", StringComparison.OrdinalIgnoreCase))
        {
            return Results.Json(
                new { ok = false, error = "conflict", message },
                statusCode: StatusCodes.Status409Conflict);
        }
        // Anything unmatched becomes 500 and its message is passed to the client.
        return Results.Json(
            new { ok = false, error = "server_error", message },
            statusCode: StatusCodes.Status500InternalServerError);
    }

    internal static LockedOrderPrintScope BeginLockedOrderPrint(DbConnectionFactory db, FirebirdSchemaResolver schemaResolver, string orderId)
    {
        // On success the returned scope owns both the connection and the transaction; on failure
        // both are released here.
        var connection = db.CreateConnection();
        FirebirdSql.Data.FirebirdClient.FbTransaction? transaction = null;
        try
        {
            var schema = schemaResolver.ResolveOrder(connection);
            // The transaction is started by FirebirdTransactionFactory; its behaviour when the row
            // is already locked comes from that factory.
            transaction = FirebirdTransactionFactory.BeginNowaitReadCommitted(connection);
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // SELECT ... WITH LOCK locks the order row within this transaction, which holds it
            // until the scope commits or is disposed.
            command.CommandText = $"SELECT {schema.IdColumn} FROM TDONHANG WHERE CAST({schema.IdColumn} AS VARCHAR(100)) = @id WITH LOCK";
            command.Parameters.Add("@id", FirebirdSql.Data.FirebirdClient.FbDbType.VarChar).Value = orderId.Trim();
            // A missing order throws with "Order not found", which ToPrintErrorResult maps to 404
            // because the "not found" text is checked before the InvalidOperationException case.
            if (command.ExecuteScalar() == null) throw new InvalidOperationException($"Order not found: {orderId}");
            return new LockedOrderPrintScope(connection, transaction);
        }
        catch
        {
            // Rollback errors are ignored so the original exception is the one rethrown.
            try { transaction?.Rollback(); } catch { }
            transaction?.Dispose(); connection.Dispose(); throw;
        }
    }

    internal static async Task<IResult> PrintOrderAsync(
        string orderId,
        PrintJobType jobType,
        HttpContext httpContext,
        IOrderRepository orders,
        DbConnectionFactory db,
        FirebirdSchemaResolver schemaResolver,
        IKitchenPrintStateRepository kitchenPrintState,
        PrinterProfileStore printerProfiles,
        PrintServiceFacade printer,
        CancellationToken cancellationToken)
    {
        try
        {
            // Lock order/table across print preparation, slow printing and
            // delivered-print recording so a concurrent edit/cancel cannot
            // change the ticket or mark a cancelled order as printed.
            using var orderPrintLock = jobType is PrintJobType.Kitchen
                or PrintJobType.Bar
                ? BeginLockedOrderPrint(db, schemaResolver, orderId)
                : null;
            // The print context is read after the lock is taken, so a kitchen or bar ticket
            // reflects the order as locked. Bill and cup-label jobs take no lock.
            var context = TryGetPrintContext(db, schemaResolver, orders, orderId);
            if (context == null)
            {
                return Results.Json(
                    new { ok = false, error = "not_found" },
                    statusCode: StatusCodes.Status404NotFound);
            }

            // Filled only for kitchen and bar jobs; it holds one record per line quantity that
            // goes on the ticket.
            var kitchenRecords = new List<KitchenPrintRecord>();
            if (jobType is PrintJobType.Kitchen or PrintJobType.Bar)
            {
                var user = GetRequestUser(httpContext);
                // The context is replaced by one with only unprinted quantities, so reprinting
                // after a full print yields a ticket with no items.
                context = PrepareIncrementalKitchenTicket(
                    context,
                    kitchenPrintState,
                    printerProfiles,
                    user.ExternalId,
                    kitchenRecords);
            }

            // The body is optional. Quantity defaults to 1 and is at least 1; force defaults to
            // false.
            var printRequest = await ResolvePrintRequest(httpContext).ConfigureAwait(false);
            var result = jobType switch
            {
                PrintJobType.Bill => await printer.PrintBillAsync(
                    new PrintOrderRequest(orderId, context, printRequest.Quantity, printRequest.Force),
                    cancellationToken).ConfigureAwait(false),
                PrintJobType.Kitchen => await printer.PrintKitchenTicketAsync(
                    new PrintOrderRequest(orderId, context, printRequest.Quantity, printRequest.Force),
                    cancellationToken).ConfigureAwait(false),
                PrintJobType.Bar => await printer.PrintBarTicketAsync(
                    new PrintOrderRequest(orderId, context, printRequest.Quantity, printRequest.Force),
                    cancellationToken).ConfigureAwait(false),
                PrintJobType.CupLabel => await printer.PrintCupLabelAsync(
                    new PrintOrderRequest(orderId, context, printRequest.Quantity, printRequest.Force),
                    cancellationToken).ConfigureAwait(false),
                _ => throw new ArgumentOutOfRangeException(nameof(jobType), jobType, "Unsupported print job type.")
            };

            // Only an actually delivered kitchen/bar ticket advances the snapshot.
            if (result.Printed && kitchenRecords.Count > 0)
            {
                // When the concrete repository is used, the printed marks are written in the
                // locked transaction, so they commit together with the lock release below.
                if (orderPrintLock != null && kitchenPrintState is KitchenPrintStateRepository concrete)
                {
                    concrete.RecordPrinted(
                        orderPrintLock.Connection,
                        orderPrintLock.Transaction,
                        kitchenRecords);
                }
                else
                {
                    kitchenPrintState.RecordPrinted(kitchenRecords);
                }
            }
            // Commit runs only after printing and recording. An exception before this point
            // disposes the scope without committing.
            orderPrintLock?.Commit();

            return Results.Ok(new
            {
                ok = true,
                jobId = $"{result.OrderId}:{result.JobType}:{result.CompletedAt:yyyyMMddHHmmss}",
                orderId = result.OrderId,
                jobType = result.JobType.ToString(),
                printer = result.PrinterName,
                printed = result.Printed,
                deduplicated = result.Deduplicated,
                completedAt = result.CompletedAt
            });
        }
        catch (Exception ex)
        {
            return ToPrintErrorResult(ex);
        }
    }

    /// Builds the kitchen/bar ticket from the quantity of each order line that
    /// has not been printed yet, and collects the matching print records.
    internal static PrintContext PrepareIncrementalKitchenTicket(
        PrintContext source,
        IKitchenPrintStateRepository kitchenPrintState,
        PrinterProfileStore printerProfiles,
        string userExternalId,
        List<KitchenPrintRecord> records)
    {
        // Printed quantities per order line id drive the difference. Both kitchen and bar jobs use
        // the kitchen-ticket route's product-type filter.
        var printed = kitchenPrintState.GetPrintedQuantities(source.OrderId);
        var kitchenRoute = printerProfiles.GetRoutingSettings().KitchenTicket;
        var items = new List<PrintLineItem>();
        foreach (var line in source.Items)
        {
            var current = Math.Max(0m, line.Qty);
            printed.TryGetValue(line.OrderLineId, out var already);
            already = Math.Max(0m, already);
            // Example: a line of 5 with 3 already printed goes on the ticket as 2; with 5 printed
            // it is skipped. Negative values count as 0.
            var delta = Math.Max(0m, current - already);
            if (delta <= 0m) continue;
            // Lines whose product type the kitchen route does not allow are skipped and get no
            // print record.
            if (!kitchenRoute.AllowsProductType(line.ProductType)) continue;
            items.Add(new PrintLineItem
            {
                OrderLineId = line.OrderLineId,
                ProductId = line.ProductId,
                ProductName = line.ProductName,
                Qty = delta,
                UnitPrice = line.UnitPrice,
                LineTotal = line.UnitPrice * delta,
                ProductType = line.ProductType,
                Note = line.Note
            });
            // The record stores the same difference, so recording it after a delivered print
            // brings the printed quantity up to the current quantity.
            records.Add(new KitchenPrintRecord
            {
                OrderId = source.OrderId,
                OrderLineId = line.OrderLineId,
                ProductId = line.ProductId,
                Quantity = delta,
                UserExternalId = userExternalId,
                Note = line.Note
            });
        }
        // The clone recomputes total and subtotal from the kept items, so the ticket header shows
        // only the amount being sent.
        return ClonePrintContextWithItems(source, items);
    }

    internal static async Task<MobileKitchenCancellationPreparation> PrepareKitchenCancellationAsync(
        string orderId,
        DbConnectionFactory db,
        FirebirdSchemaResolver schemaResolver,
        IOrderRepository orders,
        IKitchenPrintStateRepository kitchenPrintState,
        PrinterProfileStore printerProfiles,
        PrintServiceFacade printer,
        HttpContext httpContext,
        bool printCancelToKitchen,
        string? cancelNote,
        string? lineId,
        decimal? newQuantity,
        CancellationToken cancellationToken)
    {
        // Disabled path adds no print or DB work.
        if (!printCancelToKitchen)
        {
            return MobileKitchenCancellationPreparation.Success(Array.Empty<KitchenPrintRecord>());
        }

        // A missing order stops the whole mutation with 404 before anything is changed.
        var context = TryGetPrintContext(db, schemaResolver, orders, orderId);
        if (context == null)
        {
            return MobileKitchenCancellationPreparation.Fail(Results.Json(
            new { ok = false, error = "not_found" },
            statusCode: StatusCodes.Status404NotFound));
        }

        var printed = kitchenPrintState.GetPrintedQuantities(context.OrderId);
        var cancelRoute = printerProfiles.GetRoutingSettings().KitchenTicket;
        var user = GetRequestUser(httpContext);
        // A blank cancel note falls back to a fixed default reason, which also goes into the
        // ticket's order note.
        var reason = string.IsNullOrWhiteSpace(cancelNote) ? "Huy mon" : cancelNote.Trim();
        var cancelItems = new List<PrintLineItem>();
        var records = new List<KitchenPrintRecord>();
        foreach (var line in context.Items)
        {
            // With a line id, only that line is considered; with none, every line of the order is.
            if (!string.IsNullOrWhiteSpace(lineId) && !string.Equals(line.OrderLineId, lineId, StringComparison.OrdinalIgnoreCase)) continue;
            if (!cancelRoute.AllowsProductType(line.ProductType)) continue;
            printed.TryGetValue(line.OrderLineId, out var printedDeliveredQty);
            printedDeliveredQty = Math.Max(0m, printedDeliveredQty);

            // Ticket is always based on the real ALREADY-PRINTED quantity.
            // Partial reduction prints only the reduced amount (current - new);
            // full cancel prints the remaining printed qty. Never cancel
            // unpublished pre-print qty. Before a kitchen ticket prints, printedDeliveredQty
            // is 0, so cancelling unsent lines produces no ticket and logs nothing.
            var cancelQty = newQuantity.HasValue
                ? Math.Max(0m, printedDeliveredQty - Math.Max(0m, newQuantity.Value))
                : Math.Min(Math.Max(0m, line.Qty), printedDeliveredQty);
            // Example: 3 printed and new quantity 1 cancels 2; a full cancel of a line of 5 with 3
            // printed cancels 3. A never-printed line gives 0 and is skipped.
            if (cancelQty <= 0m) continue;

            // One reason text for printer + cancellation log: plain customer cancel.
            var cancelNoteText = BuildKitchenCancellationReason(line.Note, reason);
            // The cancel item carries zero price and total and is flagged as cancelled, so the
            // ticket shows quantities only.
            cancelItems.Add(new PrintLineItem
            {
                OrderLineId = line.OrderLineId,
                ProductId = line.ProductId,
                ProductName = NormalizeVietnameseCancelProductName(line.ProductName),
                ProductSku = line.ProductSku,
                ProductBarcode = line.ProductBarcode,
                UnitName = line.UnitName,
                Qty = cancelQty,
                UnitPrice = 0m,
                LineTotal = 0m,
                ProductType = line.ProductType,
                Note = cancelNoteText,
                IsCancelled = true
            });
            records.Add(new KitchenPrintRecord
            {
                OrderId = context.OrderId,
                OrderLineId = line.OrderLineId,
                ProductId = line.ProductId,
                Quantity = cancelQty,
                UserExternalId = user.ExternalId,
                Note = cancelNoteText
            });
        }

        // No printed kitchen/bar line => no ticket and no cancellation log, even when printCancelToKitchen is on.
        if (cancelItems.Count == 0) return MobileKitchenCancellationPreparation.Success(Array.Empty<KitchenPrintRecord>());

        try
        {
            // The clone keeps only the cancelled items; the header fields are then overwritten for
            // the cancel ticket.
            var cancelContext = ClonePrintContextWithItems(context, cancelItems);
            // Every line is cancelled, so do not keep the order's pre-cancel total
            // in the header.
            cancelContext.OrderNote = "HUY MON - " + reason;
            cancelContext.Total = 0m;
            cancelContext.Subtotal = 0m;
            cancelContext.Discount = 0m;
            // The cancel ticket is sent once with force set, so it is printed even when it matches
            // an earlier job.
            var printResult = await printer.PrintKitchenTicketAsync(
                new PrintOrderRequest(context.OrderId, cancelContext, 1, true),
                cancellationToken).ConfigureAwait(false);
            if (!printResult.Printed)
            {
                // A ticket that was not printed fails the preparation, so the caller returns 500
                // and leaves the order unchanged.
                return MobileKitchenCancellationPreparation.Fail(Results.Json(
                    new { ok = false, error = "kitchen_cancel_print_failed", message = "Không in được phiếu hủy món xuống bếp." },
                    statusCode: StatusCodes.Status500InternalServerError));
            }

            // The records are returned rather than saved; the caller records them only after its
            // mutation succeeds.
            return MobileKitchenCancellationPreparation.Success(records);
        }
        catch (Exception ex)
        {
            // Print exceptions are mapped like print endpoint errors, such as 503 for an
            // InvalidOperationException.
            return MobileKitchenCancellationPreparation.Fail(ToPrintErrorResult(ex));
        }
    }

    internal static void RecordKitchenCancellation(
        IKitchenPrintStateRepository kitchenPrintState,
        IReadOnlyList<KitchenPrintRecord> records)
    {
        // An empty list, as from a disabled or no-op cancellation, writes nothing.
        if (records.Count > 0) kitchenPrintState.RecordCancelled(records);
    }

    internal static async Task<KitchenCancelApiRequest> ReadKitchenCancelRequestAsync(HttpContext context)
    {
        // A missing or zero Content-Length, including a chunked body with no length, counts as no
        // body and means no cancel ticket.
        if (context.Request.ContentLength.GetValueOrDefault() <= 0) return new KitchenCancelApiRequest(false, null);
        try
        {
            return await JsonSerializer.DeserializeAsync<KitchenCancelApiRequest>(
                context.Request.Body,
                new JsonSerializerOptions(JsonSerializerDefaults.Web)).ConfigureAwait(false)
                   ?? new KitchenCancelApiRequest(false, null);
        }
        catch
        {
            // A malformed body is treated the same as no body instead of failing the request.
            return new KitchenCancelApiRequest(false, null);
        }
    }

    // Ticket/cancel history uses plain Vietnamese: cancelled product, customer cancel.
    internal static string NormalizeVietnameseCancelProductName(string? productName)
    {
        // A blank product name is replaced by a fixed placeholder so the cancel line is never
        // empty.
        return string.IsNullOrWhiteSpace(productName) ? "Món" : productName.Trim();
    }

    internal static string BuildKitchenCancellationReason(string? existingNote, string reason)
    {
        return "Khách hủy món";
    }

    internal static PrintContext ClonePrintContextWithItems(PrintContext source, List<PrintLineItem> items)
    {
        // Header fields are copied from the source, but total and subtotal are the sum of the new
        // items' line totals; discount is copied unchanged.
        return new PrintContext
        {
            ShopName = source.ShopName,
            ShopAddress = source.ShopAddress,
            ShopPhone = source.ShopPhone,
            TableName = source.TableName,
            ZoneName = source.ZoneName,
            OrderId = source.OrderId,
            OrderDate = source.OrderDate,
            Cashier = source.Cashier,
            Total = items.Sum(item => item.LineTotal),
            Subtotal = items.Sum(item => item.LineTotal),
            Discount = source.Discount,
            DiscountNote = source.DiscountNote,
            OrderNote = source.OrderNote,
            TaxCode = source.TaxCode,
            WifiPassword = source.WifiPassword,
            LogoPath = source.LogoPath,
            CustomerName = source.CustomerName,
            CustomerAddress = source.CustomerAddress,
            CustomerPhone = source.CustomerPhone,
            ItemIndex = source.ItemIndex,
            ItemCount = source.ItemCount,
            Items = items
        };
    }

    internal static async Task<(int Quantity, bool Force)> ResolvePrintRequest(HttpContext context)
    {
        // No declared body means one copy without force; a chunked body is ignored the same way.
        if (context.Request.ContentLength.GetValueOrDefault() <= 0)
        {
            return (1, false);
        }

        try
        {
            var request = await JsonSerializer.DeserializeAsync<PrintOrderApiRequest>(
                context.Request.Body,
                new JsonSerializerOptions(JsonSerializerDefaults.Web)).ConfigureAwait(false);
            // A quantity of 0 or less becomes 1; force is true only when explicitly true, so null
            // or absent means false.
            return (Math.Max(1, request?.Quantity ?? 1), request?.Force == true);
        }
        catch
        {
            return (1, false);
        }
    }

    internal static PrintContext? TryGetPrintContext(
        DbConnectionFactory db,
        FirebirdSchemaResolver schemaResolver,
        IOrderRepository orders,
        string orderId)
    {
        // A blank id returns null; a missing row returns null, and other database errors
        // propagate.
        if (string.IsNullOrWhiteSpace(orderId)) return null;

        using var connection = db.CreateConnection();
        var schema = schemaResolver.ResolveOrder(connection);
        var totalSql = schema.TotalColumn == null ? "0" : $"COALESCE(dh.{schema.TotalColumn}, 0)";
        var discountSql = schema.DiscountColumn == null ? "0" : $"COALESCE(dh.{schema.DiscountColumn}, 0)";
        using var command = connection.CreateCommand();
        command.CommandText = $"""
            SELECT FIRST 1
                CAST(dh.{schema.IdColumn} AS VARCHAR(100)),
                CAST(dh.{schema.TableFkColumn} AS VARCHAR(100)),
                dh.{schema.CreatedAtColumn},
                {totalSql},
                {discountSql}
            FROM TDONHANG dh
            WHERE CAST(dh.{schema.IdColumn} AS VARCHAR(100)) = @id
            """;
        command.Parameters.Add("@id", FirebirdSql.Data.FirebirdClient.FbDbType.VarChar).Value = orderId.Trim();

        string id;
        string tableId;
        DateTime at;
        decimal total;
        decimal actualDiscount;
        // The reader is closed before the table-name query below reuses the same connection.
        using (var reader = command.ExecuteReader())
        {
            if (!reader.Read()) return null;

            id = reader.IsDBNull(0) ? orderId.Trim() : reader.GetString(0).Trim();
            tableId = reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim();
            // A missing creation time is replaced by the current local time so the ticket always
            // has a date.
            at = reader.IsDBNull(2) ? DateTime.Now : reader.GetDateTime(2);
            total = reader.IsDBNull(3) ? 0m : Convert.ToDecimal(reader.GetValue(3));
            actualDiscount = reader.IsDBNull(4) ? 0m : Convert.ToDecimal(reader.GetValue(4));
        }

        // Shop settings are read from disk on every print, so edits to the shop file apply to the
        // next ticket without a restart.
        var settings = TryReadShopSettings();
        var tableName = TryGetTableName(connection, schemaResolver, tableId);
        List<PrintLineItem> items = orders.GetLines(id)
            .Select(line => new PrintLineItem
            {
                OrderLineId = line.Id,
                ProductId = line.ProductId,
                ProductName = line.ProductName,
                Qty = line.Quantity,
                UnitPrice = line.UnitPrice,
                LineTotal = line.LineTotal,
                ProductType = line.ProductType,
                Note = line.Note ?? string.Empty
            })
            .ToList();

        return new PrintContext
        {
            ShopName = settings.ShopName,
            ShopAddress = settings.ShopAddress,
            ShopPhone = settings.ShopPhone,
            LogoPath = settings.LogoPath,
            TaxCode = settings.TaxCode,
            WifiPassword = settings.WifiPassword,
            OrderId = id,
            TableName = string.IsNullOrWhiteSpace(tableName) ? tableId : tableName,
            OrderDate = at,
            Total = total,
            Subtotal = total + actualDiscount,
            Discount = actualDiscount,
            DiscountNote = BuildDiscountNote(items, settings, actualDiscount),
            Items = items,
            ItemCount = items.Sum(line =>
            {
                // Each line adds its whole units: 2.7 counts as 2, a negative quantity as 0, and a
                // single line is capped at int.MaxValue.
                var qty = Math.Max(0m, line.Qty);
                return qty > int.MaxValue ? int.MaxValue : (int)decimal.Truncate(qty);
            })
        };
    }

    internal static string BuildDiscountNote(
        IReadOnlyList<PrintLineItem> lines,
        ShopSettings settings,
        decimal actualDiscount)
    {
        // No note is built without a positive discount or when category discounts are disabled in
        // the shop settings.
        if (actualDiscount <= 0 || !settings.CategoryDiscountEnabled) return string.Empty;
        var result = WelmeDex.Core.Discounts.DiscountCalculator.Calculate(
            lines.Select(line => new WelmeDex.Core.Discounts.DiscountableLine(line.LineTotal, line.ProductType)),
            settings,
            0m,
            DateTime.Now);
        // The recomputed note is kept only if the calculator's amount is within 1 of the stored
        // discount; for example 15,000 against 15,000.5 keeps it, 14,000 drops it.
        return Math.Abs(result.DiscountAmount - actualDiscount) <= 1m
            ? result.DiscountNote
            : string.Empty;
    }

    internal static ShopSettings TryReadShopSettings()
    {
        // A missing, unreadable or invalid shop file gives default settings rather than an error,
        // so printing still works without it.
        var path = GetShopConfigFilePath();
        if (!File.Exists(path)) return new ShopSettings();

        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<ShopSettings>(
                       json,
                       new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                   ?? new ShopSettings();
        }
        catch
        {
            return new ShopSettings();
        }
    }

    internal static string? TryGetTableName(
        FbConnection connection,
        FirebirdSchemaResolver schemaResolver,
        string tableId)
    {
        // A blank table id returns an empty name, which makes the caller print the id instead.
        if (string.IsNullOrWhiteSpace(tableId)) return string.Empty;

        try
        {
            var schema = schemaResolver.ResolveTable(connection);
            using var command = connection.CreateCommand();
            command.CommandText = $"""
                SELECT FIRST 1 {schema.NameColumn}
                FROM DBAN
                WHERE CAST({schema.IdColumn} AS VARCHAR(100)) = @tableId
                """;
            command.Parameters.Add("@tableId", FirebirdSql.Data.FirebirdClient.FbDbType.VarChar).Value = tableId.Trim();
            // A missing row or a null name gives an empty string; the name is trimmed.
            return command.ExecuteScalar()?.ToString()?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    internal static IResult ToPrintErrorResult(Exception ex)
    {
        var message = ex.Message;
        // Lock problems are checked first and answered with 409 and a retry hint, whether typed or
        // recognised by message text.
        if (ex is OrderLockTimeoutException locked)
        {
            return Results.Json(
                new { ok = false, error = "order_locked", orderId = locked.OrderId, retryAfterSeconds = 2, message = locked.Message },
                statusCode: StatusCodes.Status409Conflict);
        }
        if (message.Contains("lock conflict", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("deadlock", StringComparison.OrdinalIgnoreCase))
        {
            return Results.Json(
                new { ok = false, error = "order_locked", retryAfterSeconds = 2, message },
                statusCode: StatusCodes.Status409Conflict);
        }
        // The "not found" text is checked before the InvalidOperationException case, so a missing
        // order gives 404 rather than printer_offline.
        if (message.Contains("not found", StringComparison.OrdinalIgnoreCase))
        {
            return Results.Json(
                new { ok = false, error = "not_found", message },
                statusCode: StatusCodes.Status404NotFound);
        }
        // Any other InvalidOperationException is reported as printer_offline with 503 and an empty
        // printer name.
        if (ex is InvalidOperationException)
        {
            return Results.Json(
                new { ok = false, error = "printer_offline", printer = string.Empty, message },
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }

        return Results.Json(
            new { ok = false, error = "server_error", message },
            statusCode: StatusCodes.Status500InternalServerError);
    }

    internal static CloudSyncOptions BuildCloudSyncOptions(CloudSyncConfigRequest request)
    {
        // Normalize operator input before persistence (example interval 1 -> 60 seconds).
        var options = new CloudSyncOptions
        {
            Enabled = request.Enabled,
            TenantId = request.TenantId?.Trim() ?? string.Empty,
            StoreId = request.StoreId?.Trim() ?? string.Empty,
            SyncKey = request.SyncKey?.Trim() ?? string.Empty,
            WorkerUrl = request.WorkerUrl?.Trim().TrimEnd('/') ?? string.Empty,
            IntervalSeconds = Math.Clamp(request.IntervalSeconds <= 0 ? 300 : request.IntervalSeconds, 60, 3600),
            BatchSize = Math.Clamp(request.BatchSize <= 0 ? 50 : request.BatchSize, 1, 200)
        };

        // Disabled settings may be incomplete and are stored as given; enabling requires all the
        // cloud fields, or the ArgumentException here becomes a 400.
        if (options.Enabled && !options.HasRequiredCloudSettings)
        {
            throw new ArgumentException("Khi bật Revenue Cloud phải có TenantId, StoreId, SyncKey và WorkerUrl hợp lệ.");
        }

        return options;
    }

    /// <summary>
    /// Persists the cloud sync settings into the CloudSync section of the app
    /// settings file, keeping every other section as it is.
    /// </summary>
    internal static async Task PersistCloudSyncOptionsAsync(CloudSyncOptions options, CancellationToken cancellationToken)
    {
        // The production settings file is preferred when it exists, so edits go to the file that
        // holds the deployed CloudSync values.
        var path = GetExistingAppSettingsPath();
        JsonObject root;
        if (File.Exists(path))
        {
            var json = await File.ReadAllTextAsync(path, cancellationToken);
            // An empty file is parsed as an empty object, so the write below starts from {}
            // instead of failing.
            root = JsonNode.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json)?.AsObject() ?? new JsonObject();
        }
        else
        {
            root = new JsonObject();
        }

        // The CloudSync section is replaced as a whole, with interval and batch saved in their
        // normalized form; all other top-level sections are kept.
        root["CloudSync"] = new JsonObject
        {
            ["Enabled"] = options.Enabled,
            ["TenantId"] = options.TenantId,
            ["StoreId"] = options.StoreId,
            ["SyncKey"] = options.SyncKey,
            ["WorkerUrl"] = options.WorkerUrl,
            ["IntervalSeconds"] = options.NormalizedIntervalSeconds,
            ["BatchSize"] = options.NormalizedBatchSize
        };

        // Creates the folder if needed, then writes the whole file indented, replacing its
        // previous content.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(
            path,
            root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
            cancellationToken);
    }

    internal static string GetExistingAppSettingsPath()
    {
        // Only the Production variant is checked by name; otherwise the base appsettings.json
        // beside the executable is used, even if it does not exist yet.
        var production = Path.Combine(AppContext.BaseDirectory, "appsettings.Production.json");
        if (File.Exists(production)) return production;
        return Path.Combine(AppContext.BaseDirectory, "appsettings.json");
    }
}
