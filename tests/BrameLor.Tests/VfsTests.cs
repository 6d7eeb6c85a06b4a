using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrameLor.Application.Projects.Commands;
using BrameLor.Application.VFS.Commands.LockFile;
using BrameLor.Domain.Entities;
using BrameLor.WebApi.Services;
using MediatR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Octodiff.Core;
using Octodiff.Diagnostics;

namespace BrameLor.Tests;

[Collection("server")]
public class VfsTests(ServerFactory factory)
{
    private const string Vfs = "/api/v1/vfs";

    [Fact]
    public async Task A_new_projects_folder_appears_in_the_tree()
    {
        var admin = await factory.AdminAsync();
        await admin.GetFromJsonAsync<JsonElement>($"{Vfs}/tree?path=%2F");

        var project = await NewProjectAsync();

        var tree = await admin.GetFromJsonAsync<JsonElement>($"{Vfs}/tree?path=%2F");
        var folder = tree.GetProperty("folders").EnumerateArray().Single(f => f.GetProperty("path").GetString() == project);
        Assert.True(folder.GetProperty("isDirectory").GetBoolean());
        Assert.Equal(16, folder.GetProperty("attributes").GetInt32());
    }

    [Fact]
    public async Task Each_projects_root_listing_shows_that_project_alone()
    {
        var admin = await factory.AdminAsync();
        var first = await NewProjectAsync();
        var second = await NewProjectAsync();
        var ids = await factory.DbAsync(db => db.Projects.Where(p => "/" + p.Name == first || "/" + p.Name == second).ToDictionaryAsync(p => "/" + p.Name, p => p.Id));

        foreach (var project in new[] { first, second })
        {
            var tree = await admin.GetFromJsonAsync<JsonElement>($"{Vfs}/tree?path=%2F&projectId={ids[project]}");
            Assert.Equal(project, tree.GetProperty("folders").EnumerateArray().Single().GetProperty("path").GetString());
        }
    }

    [Fact]
    public async Task A_folder_named_as_a_date_is_found_and_deleted()
    {
        var admin = await factory.AdminAsync();
        var folder = await NewProjectAsync() + "/20240115";
        await CreateAsync(admin, folder, isDirectory: true);

        var meta = await admin.GetFromJsonAsync<JsonElement>($"{Vfs}/meta?path={Uri.EscapeDataString(folder)}");

        Assert.True(meta.GetProperty("isDirectory").GetBoolean());
        (await admin.DeleteAsync($"{Vfs}/delete?path={Uri.EscapeDataString(folder)}")).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"{Vfs}/meta?path={Uri.EscapeDataString(folder)}")).StatusCode);
    }

    [Fact]
    public async Task A_file_created_in_a_new_folder_is_uploaded_read_back_whole_and_by_range()
    {
        var admin = await factory.AdminAsync();
        var folder = await NewProjectAsync() + "/Docs";
        var created = await CreateAsync(admin, folder, isDirectory: true);
        Assert.True(created.GetProperty("isDirectory").GetBoolean());
        var path = folder + "/plan.txt";
        var file = await CreateAsync(admin, path);
        var content = Encoding.UTF8.GetBytes("Смета проекта, версия 1");

        var upload = await UploadAsync(admin, path, content);

        Assert.Equal(content.Length, upload.GetProperty("bytesWritten").GetInt64());
        var meta = await admin.GetFromJsonAsync<JsonElement>($"{Vfs}/meta?path={Uri.EscapeDataString(path)}");
        Assert.Equal(file.GetProperty("id").GetGuid(), meta.GetProperty("id").GetGuid());
        Assert.Equal(content.Length, meta.GetProperty("size").GetInt64());
        Assert.Equal(".txt", meta.GetProperty("extension").GetString());
        Assert.Equal(Hash(content), meta.GetProperty("hash").GetString());
        Assert.Equal(content, await admin.GetByteArrayAsync($"{Vfs}/download?path={Uri.EscapeDataString(path)}&offset=0"));
        Assert.Equal(content[6..14], await admin.GetByteArrayAsync($"{Vfs}/download?path={Uri.EscapeDataString(path)}&offset=6&length=8"));
        var listing = await admin.GetFromJsonAsync<JsonElement>($"{Vfs}/tree?path={Uri.EscapeDataString(folder)}");
        Assert.Equal(path, listing.GetProperty("files").EnumerateArray().Single().GetProperty("path").GetString());
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsJsonAsync($"{Vfs}/create", new { virtualPath = path, attributes = 128, isDirectory = false })).StatusCode);
    }

    [Fact]
    public async Task A_file_whose_name_and_folder_only_resemble_temporary_ones_is_stored_and_read_back()
    {
        var admin = await factory.AdminAsync();
        var folder = await NewProjectAsync() + "/SystemResourcesArchive";
        await CreateAsync(admin, folder, isDirectory: true);
        var path = folder + "/report.tmp.docx";
        var file = await CreateAsync(admin, path);
        var content = "отчёт"u8.ToArray();

        await UploadAsync(admin, path, content);

        var meta = await admin.GetFromJsonAsync<JsonElement>($"{Vfs}/meta?path={Uri.EscapeDataString(path)}");
        Assert.Equal(file.GetProperty("id").GetGuid(), meta.GetProperty("id").GetGuid());
        Assert.Equal(content, await admin.GetByteArrayAsync($"{Vfs}/download?path={Uri.EscapeDataString(path)}"));
    }

    [Fact]
    public async Task A_file_named_as_a_date_through_an_upload_link_is_stored_and_read_back()
    {
        var admin = await factory.AdminAsync();
        var project = await NewProjectAsync();
        var projectId = await factory.DbAsync(db => db.Projects.Where(p => "/" + p.Name == project).Select(p => p.Id).SingleAsync());
        var path = project + "/20240115";

        var upload = await (await admin.PostAsJsonAsync($"{Vfs}/upload-url", new { path, projectId })).Content.ReadFromJsonAsync<JsonElement>();
        (await admin.PutAsync(upload.GetProperty("uploadUrl").GetString(), new ByteArrayContent("скан"u8.ToArray()))).EnsureSuccessStatusCode();

        Assert.Equal("скан"u8.ToArray(), await admin.GetByteArrayAsync($"{Vfs}/download?path={Uri.EscapeDataString(path)}"));
    }

    [Fact]
    public async Task A_user_without_rights_neither_reads_nor_moves_a_projects_folder()
    {
        var admin = await factory.AdminAsync();
        var folder = await NewProjectAsync() + "/Docs";
        await CreateAsync(admin, folder, isDirectory: true);
        var (outsider, _) = await factory.NewUserAsync();

        var meta = await outsider.GetAsync($"{Vfs}/meta?path={Uri.EscapeDataString(folder)}");
        var move = await outsider.PostAsJsonAsync($"{Vfs}/move", new { sourcePath = folder, destinationPath = folder + "-moved", replaceExisting = false });

        Assert.Equal(HttpStatusCode.Forbidden, meta.StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, move.StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync($"{Vfs}/meta?path={Uri.EscapeDataString(folder)}")).StatusCode);
    }

    [Fact]
    public async Task A_folder_is_not_moved_over_another_folder_its_mover_may_not_change()
    {
        var admin = await factory.AdminAsync();
        var project = await NewProjectAsync();
        var (user, userId) = await factory.NewUserAsync();
        var own = (await CreateAsync(admin, project + "/Own", isDirectory: true)).GetProperty("id").GetGuid();
        var target = project + "/Target";
        await CreateAsync(admin, target, isDirectory: true);
        await factory.DbAsync(db => db.VirtualFolders.Where(f => f.Id == own).ExecuteUpdateAsync(s => s.SetProperty(f => f.CreatedById, userId)));

        var move = await user.PostAsJsonAsync($"{Vfs}/move", new { sourcePath = project + "/Own", destinationPath = target, replaceExisting = true });

        Assert.Equal(HttpStatusCode.Forbidden, move.StatusCode);
        Assert.NotEqual(own, (await admin.GetFromJsonAsync<JsonElement>($"{Vfs}/meta?path={Uri.EscapeDataString(target)}")).GetProperty("id").GetGuid());
    }

    [Fact]
    public async Task A_file_in_another_projects_tree_is_not_created_under_ones_own_projects_id()
    {
        var admin = await factory.AdminAsync();
        var theirs = await NewProjectAsync();
        var mine = await NewProjectAsync();
        var (member, memberId) = await factory.NewUserAsync();
        await JoinAsync(mine, memberId, "Менеджер");
        var projectId = await factory.DbAsync(db => db.Projects.Where(p => "/" + p.Name == mine).Select(p => p.Id).SingleAsync());
        var path = theirs + "/Inbox/planted.txt";

        var create = await member.PostAsJsonAsync($"{Vfs}/create", new { virtualPath = path, attributes = 128, isDirectory = false, projectId });
        var upload = await member.PostAsJsonAsync($"{Vfs}/upload-url", new { path, projectId });

        Assert.Equal(HttpStatusCode.Forbidden, create.StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, upload.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"{Vfs}/meta?path={Uri.EscapeDataString(path)}")).StatusCode);
        await CreateAsync(member, mine + "/Inbox.txt");
    }

    [Fact]
    public async Task A_changed_version_keeps_the_old_one_and_a_delta_from_the_old_hash_rebuilds_the_new()
    {
        var admin = await factory.AdminAsync();
        var path = await NewProjectAsync() + "/drawing.dwg";
        await CreateAsync(admin, path);
        var first = RandomBytes(20_000);
        byte[] second = [.. first[..9_000], .. "изменено"u8.ToArray(), .. first[9_000..]];
        await UploadAsync(admin, path, first);

        var upload = await UploadAsync(admin, path, second);

        Assert.Equal(2, upload.GetProperty("newVersionNumber").GetInt32());
        Assert.Equal(first, await admin.GetByteArrayAsync($"{Vfs}/download?path={Uri.EscapeDataString(path)}&version=1"));
        var delta = await admin.GetAsync($"{Vfs}/download-delta?path={Uri.EscapeDataString(path)}&clientHash={Hash(first)}");
        Assert.Equal("true", delta.Headers.GetValues("X-Delta").Single());
        var deltaBytes = await delta.Content.ReadAsByteArrayAsync();
        Assert.True(deltaBytes.Length < second.Length / 2);
        using var rebuilt = new MemoryStream();
        new DeltaApplier().Apply(new MemoryStream(first), new BinaryDeltaReader(new MemoryStream(deltaBytes), new NullProgressReporter()), rebuilt);
        Assert.Equal(second, rebuilt.ToArray());
        Assert.Equal(HttpStatusCode.NotModified,
            (await admin.GetAsync($"{Vfs}/download-delta?path={Uri.EscapeDataString(path)}&clientHash={Hash(second)}")).StatusCode);
    }

    [Fact]
    public async Task A_patch_against_a_base_version_becomes_the_next_version()
    {
        var admin = await factory.AdminAsync();
        var path = await NewProjectAsync() + "/model.ifc";
        await CreateAsync(admin, path);
        var original = RandomBytes(12_000);
        await UploadAsync(admin, path, original);
        var changed = original.ToArray();
        changed[5_000] ^= 0xFF;

        using var form = new MultipartFormDataContent
        {
            { new StringContent(path), "path" },
            { new StringContent("1"), "baseVersion" },
            { new ByteArrayContent(Delta(original, changed)), "patchFile", "patch.delta" },
            { new StringContent("Delta sync patch"), "changeDescription" }
        };
        var response = await admin.PostAsync($"{Vfs}/upload-patch-stream", form);

        var result = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(result.GetProperty("success").GetBoolean());
        Assert.Equal(2, result.GetProperty("newVersionNumber").GetInt32());
        Assert.Equal(Hash(changed), result.GetProperty("fileHash").GetString());
        Assert.Equal(changed, await admin.GetByteArrayAsync($"{Vfs}/download?path={Uri.EscapeDataString(path)}"));
        Assert.Equal(original, await admin.GetByteArrayAsync($"{Vfs}/download?path={Uri.EscapeDataString(path)}&version=1"));
    }

    [Fact]
    public async Task A_file_locked_by_another_user_is_neither_moved_nor_deleted_by_them_but_its_holder_may()
    {
        var admin = await factory.AdminAsync();
        var project = await NewProjectAsync();
        var (other, otherId) = await factory.NewUserAsync();
        await JoinAsync(project, otherId, "Менеджер");
        var path = project + "/contract.docx";
        await CreateAsync(admin, path);
        await UploadAsync(admin, path, "договор"u8.ToArray());
        (await admin.PostAsJsonAsync($"{Vfs}/lock", new { path, machineName = "WS-1" })).EnsureSuccessStatusCode();

        var move = await other.PostAsJsonAsync($"{Vfs}/move", new { sourcePath = path, destinationPath = project + "/x.docx", replaceExisting = false });
        var delete = await other.DeleteAsync($"{Vfs}/delete?path={Uri.EscapeDataString(path)}");

        Assert.Equal(HttpStatusCode.Conflict, move.StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, delete.StatusCode);
        var renamed = project + "/contract-v2.docx";
        (await admin.PostAsJsonAsync($"{Vfs}/move", new { sourcePath = path, destinationPath = renamed, replaceExisting = false })).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"{Vfs}/meta?path={Uri.EscapeDataString(path)}")).StatusCode);
        Assert.Equal("договор"u8.ToArray(), await admin.GetByteArrayAsync($"{Vfs}/download?path={Uri.EscapeDataString(renamed)}"));
        (await admin.DeleteAsync($"{Vfs}/delete?path={Uri.EscapeDataString(renamed)}")).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"{Vfs}/meta?path={Uri.EscapeDataString(renamed)}")).StatusCode);
        Assert.False(await factory.DbAsync(db => db.FileLocks.AnyAsync(l => l.File.Path == renamed)));
    }

    [Fact]
    public async Task A_lock_is_seen_kept_alive_refused_to_another_user_and_released()
    {
        var admin = await factory.AdminAsync();
        var project = await NewProjectAsync();
        var (other, otherId) = await factory.NewUserAsync();
        await JoinAsync(project, otherId, "Менеджер");
        var path = project + "/a.txt";
        var second = project + "/b.txt";
        await CreateAsync(admin, path);
        await CreateAsync(admin, second);

        var lockResponse = await admin.PostAsJsonAsync($"{Vfs}/lock", new { path, machineName = "WS-ADMIN" });

        var lockId = (await lockResponse.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("lockId").GetGuid();
        Assert.Equal(HttpStatusCode.Conflict, (await other.PostAsJsonAsync($"{Vfs}/lock", new { path, machineName = "WS-2" })).StatusCode);
        var info = await other.GetFromJsonAsync<JsonElement>($"{Vfs}/lock-info?path={Uri.EscapeDataString(path)}");
        Assert.Equal(lockId, info.GetProperty("lockId").GetGuid());
        Assert.Equal("WS-ADMIN", info.GetProperty("machineName").GetString());
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync($"{Vfs}/lock-heartbeat", new { lockId })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await other.PostAsJsonAsync($"{Vfs}/lock-heartbeat", new { lockId })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await other.PostAsJsonAsync($"{Vfs}/unlock", new { lockId, path })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync($"{Vfs}/unlock", new { lockId, path })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"{Vfs}/unlock", new { lockId, path })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"{Vfs}/lock-info?path={Uri.EscapeDataString(path)}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsJsonAsync($"{Vfs}/lock-heartbeat", new { lockId })).StatusCode);

        (await other.PostAsJsonAsync($"{Vfs}/lock", new { path, machineName = "WS-2" })).EnsureSuccessStatusCode();
        (await other.PostAsJsonAsync($"{Vfs}/lock", new { path = second, machineName = "WS-2" })).EnsureSuccessStatusCode();
        var all = await (await other.PostAsJsonAsync($"{Vfs}/unlock-all", new { machineName = "WS-2" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(2, all.GetProperty("releasedCount").GetInt32());
        Assert.False(await factory.DbAsync(db => db.FileLocks.AnyAsync(l => l.UserId == otherId)));
    }

    [Fact]
    public async Task A_user_who_may_only_write_a_file_cannot_take_anothers_lock_on_it_by_force()
    {
        var admin = await factory.AdminAsync();
        var path = await NewProjectAsync() + "/shared.txt";
        var fileId = (await CreateAsync(admin, path)).GetProperty("id").GetGuid();
        var (_, writerId) = await factory.NewUserAsync();
        (await admin.PostAsJsonAsync($"{Vfs}/permissions/grant", new { fileId, targetUserId = writerId, permissionType = "Write" })).EnsureSuccessStatusCode();
        var lockId = (await (await admin.PostAsJsonAsync($"{Vfs}/lock", new { path, machineName = "WS-ADMIN" })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("lockId").GetGuid();

        using var scope = factory.Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<CurrentUserService>().RunAs = new ClaimsPrincipal(new ClaimsIdentity([new Claim("sub", writerId.ToString())], "test"));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            scope.ServiceProvider.GetRequiredService<ISender>().Send(new LockFileCommand { Path = path, MachineName = "WS-2", TimeoutSeconds = 900, ForceAcquire = true }));

        Assert.True(await factory.DbAsync(db => db.FileLocks.AnyAsync(l => l.Id == lockId)));
    }

    [Fact]
    public async Task The_recurring_cleanup_releases_a_lock_whose_heartbeats_stopped()
    {
        var admin = await factory.AdminAsync();
        var path = await NewProjectAsync() + "/stale.txt";
        var fileId = (await CreateAsync(admin, path)).GetProperty("id").GetGuid();
        var lockId = (await (await admin.PostAsJsonAsync($"{Vfs}/lock", new { path, machineName = "WS" })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("lockId").GetGuid();
        await factory.DbAsync(db => db.FileLocks.Where(l => l.Id == lockId).ExecuteUpdateAsync(s => s.SetProperty(l => l.LastHeartbeatAt, DateTime.UtcNow.AddHours(-1))));

        using (var scope = factory.Services.CreateScope())
            await ActivatorUtilities.CreateInstance<FileLockCleanupJob>(scope.ServiceProvider).RunAsync(CancellationToken.None);

        Assert.False(await factory.DbAsync(db => db.FileLocks.AnyAsync(l => l.FileId == fileId)));
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsJsonAsync($"{Vfs}/lock-heartbeat", new { lockId })).StatusCode);
    }

    [Fact]
    public async Task A_user_granted_read_reads_the_file_and_is_refused_once_it_is_revoked()
    {
        var admin = await factory.AdminAsync();
        var path = await NewProjectAsync() + "/secret.txt";
        var fileId = (await CreateAsync(admin, path)).GetProperty("id").GetGuid();
        await UploadAsync(admin, path, "только для чтения"u8.ToArray());
        var (reader, readerId) = await factory.NewUserAsync();
        var download = $"{Vfs}/download?path={Uri.EscapeDataString(path)}";
        Assert.Equal(HttpStatusCode.Forbidden, (await reader.GetAsync(download)).StatusCode);

        (await admin.PostAsJsonAsync($"{Vfs}/permissions/grant", new { fileId, targetUserId = readerId, targetRoleId = (int?)null, permissionType = "Read", comment = "ознакомиться" })).EnsureSuccessStatusCode();

        Assert.Equal("только для чтения"u8.ToArray(), await reader.GetByteArrayAsync(download));
        var granted = (await admin.GetFromJsonAsync<JsonElement>($"{Vfs}/permissions/{fileId}")).EnumerateArray().Single();
        Assert.Equal("Read", granted.GetProperty("permissionType").GetString());
        Assert.Equal(readerId, granted.GetProperty("userId").GetInt64());
        Assert.Equal(HttpStatusCode.Forbidden, (await UploadResponseAsync(reader, path, "правка"u8.ToArray())).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden,
            (await reader.PostAsJsonAsync($"{Vfs}/permissions/grant", new { fileId, targetUserId = readerId, permissionType = "Write" })).StatusCode);
        (await admin.PostAsJsonAsync($"{Vfs}/permissions/revoke", new { fileId, targetUserId = readerId, permissionType = "Read" })).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.Forbidden, (await reader.GetAsync(download)).StatusCode);
    }

    [Fact]
    public async Task A_project_guest_reads_the_projects_files_but_may_not_change_them()
    {
        var admin = await factory.AdminAsync();
        var project = await NewProjectAsync();
        var path = project + "/readme.txt";
        await CreateAsync(admin, path);
        await UploadAsync(admin, path, "прочти меня"u8.ToArray());
        var (guest, guestId) = await factory.NewUserAsync();
        await JoinAsync(project, guestId, "Гость");

        Assert.Equal("прочти меня"u8.ToArray(), await guest.GetByteArrayAsync($"{Vfs}/download?path={Uri.EscapeDataString(path)}"));
        Assert.Equal(HttpStatusCode.Forbidden, (await UploadResponseAsync(guest, path, "чужая правка"u8.ToArray())).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await guest.DeleteAsync($"{Vfs}/delete?path={Uri.EscapeDataString(path)}")).StatusCode);
    }

    [Fact]
    public async Task Events_since_a_time_list_the_changes_in_order()
    {
        var admin = await factory.AdminAsync();
        var project = await NewProjectAsync();
        var since = DateTimeOffset.UtcNow.AddSeconds(-1);
        var path = project + "/log.txt";
        await CreateAsync(admin, path);
        await UploadAsync(admin, path, "1"u8.ToArray());
        (await admin.PostAsJsonAsync($"{Vfs}/move", new { sourcePath = path, destinationPath = project + "/journal.txt" })).EnsureSuccessStatusCode();

        var result = await admin.GetFromJsonAsync<JsonElement>($"{Vfs}/events?since={Uri.EscapeDataString(since.ToString("O"))}");

        var mine = result.GetProperty("events").EnumerateArray()
            .Where(e => e.GetProperty("path").GetString()!.StartsWith(project + "/"))
            .Select(e => (e.GetProperty("changeType").GetString(), e.GetProperty("path").GetString(), e.GetProperty("oldPath").GetString())).ToList();
        Assert.Equal([("Created", path, null), ("Modified", path, null), ("Renamed", project + "/journal.txt", path)], mine);
        Assert.False(result.GetProperty("hasMore").GetBoolean());
    }

    [Fact]
    public async Task Events_sharing_one_time_are_all_delivered_across_the_page_limit()
    {
        var admin = await factory.AdminAsync();
        var project = await NewProjectAsync();
        var at = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(Random.Shared.Next(1_000_000));
        var paths = new[] { project + "/a.txt", project + "/b.txt", project + "/c.txt" };
        await factory.DbAsync(db =>
        {
            db.VfsEventLogs.AddRange(paths.Select(p => new VfsEventLog { OccurredAt = at, Path = p, ChangeType = "Created" }));
            return db.SaveChangesAsync();
        });

        async Task<List<JsonElement>> PageAsync(DateTimeOffset since) =>
            (await admin.GetFromJsonAsync<JsonElement>($"{Vfs}/events?since={Uri.EscapeDataString(since.ToString("O"))}&maxEvents=2"))
                .GetProperty("events").EnumerateArray().ToList();

        var first = await PageAsync(new DateTimeOffset(at.AddSeconds(-1)));
        var next = await PageAsync(first[^1].GetProperty("occurredAt").GetDateTimeOffset());

        var mine = first.Concat(next).Select(e => e.GetProperty("path").GetString()!).Where(p => p.StartsWith(project + "/"));
        Assert.Equal(paths, mine.Order());
    }

    [Fact]
    public async Task Search_and_lookup_by_name_find_a_file()
    {
        var admin = await factory.AdminAsync();
        var project = await NewProjectAsync();
        var name = $"Отчёт-{Guid.NewGuid():N}.pdf";
        var fileId = (await CreateAsync(admin, $"{project}/{name}")).GetProperty("id").GetGuid();
        await CreateAsync(admin, $"{project}/{name}.txt");
        var projectId = await factory.DbAsync(db => db.Projects.Where(p => "/" + p.Name == project).Select(p => p.Id).SingleAsync());

        var found = await admin.GetFromJsonAsync<JsonElement>($"{Vfs}/search?query={Uri.EscapeDataString(name[..20])}&extensions=pdf");
        var byName = await admin.GetFromJsonAsync<JsonElement>($"{Vfs}/files/by-name?name={Uri.EscapeDataString(name)}&projectId={projectId}&hasExtension=true");

        Assert.Equal(1, found.GetProperty("totalCount").GetInt64());
        Assert.Equal(fileId, found.GetProperty("files")[0].GetProperty("fileId").GetGuid());
        Assert.Equal(fileId, byName.EnumerateArray().Single().GetProperty("fileId").GetGuid());
        var location = await admin.GetFromJsonAsync<JsonElement>($"{Vfs}/files/{fileId}/location");
        Assert.Equal($"{project}/{name}", location.GetProperty("path").GetString());
        Assert.Equal(projectId, location.GetProperty("projectId").GetGuid());
    }

    [Fact]
    public async Task An_upload_link_takes_the_content_and_a_download_link_gives_it_back()
    {
        var admin = await factory.AdminAsync();
        var project = await NewProjectAsync();
        var projectId = await factory.DbAsync(db => db.Projects.Where(p => "/" + p.Name == project).Select(p => p.Id).SingleAsync());
        var path = project + "/scan.pdf";

        var upload = await (await admin.PostAsJsonAsync($"{Vfs}/upload-url", new { path, projectId })).Content.ReadFromJsonAsync<JsonElement>();
        (await admin.PutAsync(upload.GetProperty("uploadUrl").GetString(), new ByteArrayContent("%PDF-1.7"u8.ToArray()))).EnsureSuccessStatusCode();

        var download = await admin.GetFromJsonAsync<JsonElement>($"{Vfs}/download-url?path={Uri.EscapeDataString(path)}");
        Assert.Equal("%PDF-1.7"u8.ToArray(), await admin.GetByteArrayAsync(download.GetProperty("downloadUrl").GetString()));
    }

    [Fact]
    public async Task The_other_clients_hear_of_a_change_but_not_the_client_that_made_it()
    {
        var admin = await factory.AdminAsync();
        var path = await NewProjectAsync() + "/news.txt";
        var senderInstance = Guid.NewGuid();
        await using var senderHub = await factory.ConnectAsync("/hubs/notifications", admin, senderInstance);
        await using var otherHub = await factory.ConnectAsync("/hubs/notifications", admin, Guid.NewGuid());
        var heard = new TaskCompletionSource<(string, string, Guid?)>();
        var echoed = false;
        otherHub.On<string, string, bool, string?, Guid?>("ReceiveVFSChange", (p, change, _, _, id) => { if (p == path) heard.TrySetResult((p, change, id)); });
        senderHub.On<string, string, bool, string?, Guid?>("ReceiveVFSChange", (p, _, _, _, _) => echoed |= p == path);
        admin.DefaultRequestHeaders.Add("X-Client-Instance-Id", senderInstance.ToString());

        var fileId = (await CreateAsync(admin, path)).GetProperty("id").GetGuid();

        Assert.Equal((path, "Created", fileId), await heard.Task.WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.False(echoed);
    }

    private async Task<string> NewProjectAsync()
    {
        var adminId = await factory.DbAsync(db => db.Users.Where(u => u.Email == ServerFactory.AdminEmail).Select(u => u.Id).SingleAsync());
        var name = $"Проект-{Guid.NewGuid():N}"[..15];
        using var scope = factory.Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<CurrentUserService>().RunAs = new ClaimsPrincipal(new ClaimsIdentity([new Claim("sub", adminId.ToString())], "test"));
        await scope.ServiceProvider.GetRequiredService<ISender>().Send(new CreateProjectCommand(name, "", adminId));
        return "/" + name;
    }

    private Task JoinAsync(string project, long userId, string roleName) => factory.DbAsync(async db =>
    {
        db.ProjectMembers.Add(new ProjectMember
        {
            ProjectId = await db.Projects.Where(p => "/" + p.Name == project).Select(p => p.Id).SingleAsync(),
            UserId = userId, Role = roleName, RoleId = await db.Roles.Where(r => r.Name == roleName).Select(r => r.Id).SingleAsync()
        });
        return await db.SaveChangesAsync();
    });

    private static async Task<JsonElement> CreateAsync(HttpClient client, string path, bool isDirectory = false)
    {
        var response = await client.PostAsJsonAsync($"{Vfs}/create", new { virtualPath = path, attributes = isDirectory ? 16 : 128, isDirectory });
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    private static async Task<JsonElement> UploadAsync(HttpClient client, string path, byte[] content)
    {
        var response = await UploadResponseAsync(client, path, content);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>As the drive writes a whole file: multipart virtualPath, offset 0, expectedHash, file.</summary>
    private static Task<HttpResponseMessage> UploadResponseAsync(HttpClient client, string path, byte[] content)
    {
        var form = new MultipartFormDataContent
        {
            { new StringContent(path), "virtualPath" },
            { new StringContent("0"), "offset" },
            { new StringContent(Hash(content)), "expectedHash" },
            { new ByteArrayContent(content), "file", Path.GetFileName(path) }
        };
        return client.PostAsync($"{Vfs}/upload-stream", form);
    }

    private static string Hash(byte[] content) => Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();

    private static byte[] RandomBytes(int length)
    {
        var bytes = new byte[length];
        new Random(length).NextBytes(bytes);
        return bytes;
    }

    /// <summary>An Octodiff delta of the changed content against the original, as the client makes its patches.</summary>
    private static byte[] Delta(byte[] original, byte[] changed)
    {
        using var signature = new MemoryStream();
        new SignatureBuilder().Build(new MemoryStream(original), new SignatureWriter(signature));
        signature.Position = 0;
        using var delta = new MemoryStream();
        new DeltaBuilder().BuildDelta(new MemoryStream(changed), new SignatureReader(signature, new NullProgressReporter()),
            new AggregateCopyOperationsDecorator(new BinaryDeltaWriter(delta)));
        return delta.ToArray();
    }
}
