using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BrameLor.Domain.Entities;
using BrameLor.WebApi.Services;
using Hangfire;
using Hangfire.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace BrameLor.Tests;

[Collection("server")]
public class FinanceTests(ServerFactory factory)
{
    private const string Linked = "0a5e0000-0000-4000-8000-000000000001";
    private const string Other = "0a5e0000-0000-4000-8000-000000000002";

    // Two contracts in the 1C stand-in's data file; dates are relative to today so the sync's
    // look-back window keeps them (but for the one a year and more ago).
    private async Task WriteOneCDataAsync()
    {
        static object Line(string contract, string doc, int daysAgo, string direction, decimal amount) => new
        {
            contractId = contract, documentId = doc, documentNumber = "N-" + doc, documentDate = DateTime.UtcNow.Date.AddDays(-daysAgo),
            direction, amount, currency = "RUB", accountCode = direction == "Income" ? "62.01" : "60.01"
        };
        await System.IO.File.WriteAllTextAsync(factory.OneCDataFile, JsonSerializer.Serialize(new
        {
            contracts = new[] { new { contractId = Linked, contractName = "Договор 1", counterparty = "ООО «Альфа»" }, new { contractId = Other, contractName = "Договор 2", counterparty = "АО «Бета»" } },
            transactions = new[]
            {
                Line(Linked, "d1", 10, "Income", 1000m), Line(Linked, "d1", 10, "Income", 500m), Line(Linked, "d2", 5, "Expense", 300m),
                Line(Other, "d3", 3, "Income", 700m), Line(Linked, "d4", 400, "Income", 9999m)
            }
        }));
    }

    private Task<Guid> NewProjectAsync() => factory.DbAsync(async db =>
    {
        var project = new Project { Id = Guid.NewGuid(), Name = "Финансы " + Guid.NewGuid().ToString("N")[..6], ManagerId = 1, CreatedAt = DateTime.UtcNow };
        db.Projects.Add(project);
        await db.SaveChangesAsync();
        return project.Id;
    });

    [Fact]
    public async Task A_1C_contract_is_listed_linked_to_a_project_and_unlinked()
    {
        await WriteOneCDataAsync();
        var client = await factory.AdminAsync();
        var projectId = await NewProjectAsync();

        var contracts = await client.GetFromJsonAsync<JsonElement>("/api/v1/onec/contracts");
        var contract = contracts.EnumerateArray().Single(c => c.GetProperty("contractId").GetString() == Other);
        Assert.Equal("АО «Бета»", contract.GetProperty("counterparty").GetString());

        (await client.PostAsJsonAsync($"/api/v1/projects/{projectId}/contracts/link", contract)).EnsureSuccessStatusCode();
        var linked = await client.GetFromJsonAsync<JsonElement>($"/api/v1/projects/{projectId}/contracts/linked");
        Assert.Equal("Договор 2", linked.EnumerateArray().Single().GetProperty("contractName").GetString());

        (await client.DeleteAsync($"/api/v1/projects/{projectId}/contracts/{Uri.EscapeDataString(Other)}")).EnsureSuccessStatusCode();
        Assert.Empty((await client.GetFromJsonAsync<JsonElement>($"/api/v1/projects/{projectId}/contracts/linked")).EnumerateArray());
    }

    [Fact]
    public async Task A_reading_member_changes_neither_contract_links_nor_planned_payments()
    {
        var admin = await factory.AdminAsync();
        var projectId = await NewProjectAsync();
        var (reader, readerId) = await factory.NewUserAsync();
        await factory.DbAsync(db =>
        {
            db.ProjectMembers.Add(new ProjectMember { ProjectId = projectId, UserId = readerId, Role = "Гость", RoleId = db.Roles.Single(r => r.Name == "Гость").Id });
            return db.SaveChangesAsync();
        });
        (await admin.PostAsJsonAsync($"/api/v1/projects/{projectId}/contracts/link", new { contractId = Linked, contractName = "Договор 1" })).EnsureSuccessStatusCode();
        var payments = $"/api/v1/projects/{projectId}/planned-payments";
        var id = (await (await admin.PostAsJsonAsync(payments, new { plannedDate = new DateTime(2026, 3, 1), amount = 100m })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();

        Assert.Equal(HttpStatusCode.Forbidden, (await reader.PostAsJsonAsync($"/api/v1/projects/{projectId}/contracts/link", new { contractId = Other, contractName = "Договор 2" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await reader.DeleteAsync($"/api/v1/projects/{projectId}/contracts/{Linked}")).StatusCode);
        Assert.Equal(Linked, (await reader.GetFromJsonAsync<JsonElement>($"/api/v1/projects/{projectId}/contracts/linked")).EnumerateArray().Single().GetProperty("contractId").GetString());
        Assert.Equal(HttpStatusCode.Forbidden, (await reader.PostAsJsonAsync(payments, new { plannedDate = new DateTime(2026, 3, 2), amount = 5m })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await reader.PutAsJsonAsync($"{payments}/{id}", new { plannedDate = new DateTime(2026, 3, 2), amount = 5m })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await reader.DeleteAsync($"{payments}/{id}")).StatusCode);
        Assert.Equal(100m, (await reader.GetFromJsonAsync<JsonElement>(payments)).EnumerateArray().Single().GetProperty("amount").GetDecimal());
    }

    [Fact]
    public async Task Synced_1C_transactions_of_linked_contracts_show_in_plan_fact_and_the_summary()
    {
        await WriteOneCDataAsync();
        var client = await factory.AdminAsync();
        var projectId = await NewProjectAsync();
        (await client.PostAsJsonAsync($"/api/v1/projects/{projectId}/contracts/link", new { contractId = Linked, contractName = "Договор 1", counterparty = "ООО «Альфа»" })).EnsureSuccessStatusCode();

        var sync = await (await client.PostAsync("/api/v1/onec/sync", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(4, sync.GetProperty("fetchedCount").GetInt32());

        var from = DateTime.UtcNow.AddDays(-30).ToString("yyyy-MM-dd");
        var to = DateTime.UtcNow.ToString("yyyy-MM-dd");
        var planFact = await client.GetFromJsonAsync<JsonElement>($"/api/v1/projects/{projectId}/plan-fact?dateFrom={from}&dateTo={to}");
        // Only the linked contract's income counts as fact; the two lines of one document are one.
        var fact = planFact.GetProperty("items").EnumerateArray().Single();
        Assert.Equal(("Fact", 1500m, "N-d1"), (fact.GetProperty("kind").GetString(), fact.GetProperty("amount").GetDecimal(), fact.GetProperty("label").GetString()));

        var summary = (await client.GetFromJsonAsync<JsonElement>("/api/v1/finance/projects-summary"))
            .EnumerateArray().Single(p => p.GetProperty("projectId").GetGuid() == projectId);
        Assert.Equal((1500m, 300m, 1), (summary.GetProperty("totalIncome").GetDecimal(), summary.GetProperty("totalExpense").GetDecimal(), summary.GetProperty("linkedContractsCount").GetInt32()));

        using var connection = factory.Services.GetRequiredService<JobStorage>().GetConnection();
        Assert.Contains(connection.GetRecurringJobs(), j => j.Id == OneCFinanceSyncJob.JobId);
    }

    [Fact]
    public async Task Planned_payments_are_created_edited_shown_in_plan_fact_and_deleted()
    {
        var client = await factory.AdminAsync();
        var projectId = await NewProjectAsync();
        var payments = $"/api/v1/projects/{projectId}/planned-payments";

        var created = await (await client.PostAsJsonAsync(payments, new { plannedDate = new DateTime(2026, 3, 1), amount = 100m, currency = "", note = "Аванс" }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("RUB", created.GetProperty("currency").GetString());
        var id = created.GetProperty("id").GetGuid();

        var updated = await client.PutAsJsonAsync($"{payments}/{id}", new { plannedDate = new DateTime(2026, 3, 10), amount = 250m, currency = "EUR", note = "Аванс 2" });
        updated.EnsureSuccessStatusCode();
        var listed = (await client.GetFromJsonAsync<JsonElement>(payments)).EnumerateArray().Single();
        Assert.Equal((250m, "EUR"), (listed.GetProperty("amount").GetDecimal(), listed.GetProperty("currency").GetString()));
        var plan = (await client.GetFromJsonAsync<JsonElement>($"/api/v1/projects/{projectId}/plan-fact?dateFrom=2026-03-10&dateTo=2026-03-10"))
            .GetProperty("items").EnumerateArray().Single();
        Assert.Equal(("Plan", "Аванс 2"), (plan.GetProperty("kind").GetString(), plan.GetProperty("label").GetString()));

        (await client.DeleteAsync($"{payments}/{id}")).EnsureSuccessStatusCode();
        Assert.Empty((await client.GetFromJsonAsync<JsonElement>(payments)).EnumerateArray());
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync($"{payments}/{id}", new { plannedDate = DateTime.UtcNow, amount = 1m })).StatusCode);
    }

    [Fact]
    public async Task A_projects_finance_needs_its_view_permission_from_membership_or_a_group()
    {
        var projectId = await NewProjectAsync();
        var (client, userId) = await factory.NewUserAsync();
        var payments = $"/api/v1/projects/{projectId}/planned-payments";

        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync(payments)).StatusCode);

        // A member whose project role holds no permission is still refused.
        await factory.DbAsync(async db =>
        {
            var bare = new Role { Name = "Без прав " + Guid.NewGuid().ToString("N")[..6] };
            db.Roles.Add(bare);
            await db.SaveChangesAsync();
            db.ProjectMembers.Add(new ProjectMember { ProjectId = projectId, UserId = userId, Role = bare.Name, RoleId = bare.Id });
            return await db.SaveChangesAsync();
        });
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync(payments)).StatusCode);

        // A group given the project with the guests' role carries "Просмотр проектов".
        await factory.DbAsync(async db =>
        {
            var group = new UserGroup { Id = Guid.NewGuid(), Name = "Группа " + Guid.NewGuid().ToString("N")[..6] };
            db.UserGroups.Add(group);
            db.UserGroupMembers.Add(new UserGroupMember { Id = Guid.NewGuid(), UserGroupId = group.Id, UserId = userId, AddedAt = DateTime.UtcNow });
            db.ProjectGroupAccesses.Add(new ProjectGroupAccess { Id = Guid.NewGuid(), UserGroupId = group.Id, ProjectId = projectId, GrantedAt = DateTime.UtcNow, RoleId = db.Roles.Single(r => r.Name == "Гость").Id });
            return await db.SaveChangesAsync();
        });
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync(payments)).StatusCode);
        Assert.Contains((await client.GetFromJsonAsync<JsonElement>("/api/v1/finance/projects-summary")).EnumerateArray(),
            p => p.GetProperty("projectId").GetGuid() == projectId);
    }
}
