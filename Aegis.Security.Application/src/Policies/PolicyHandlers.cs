/*
 * Handles policy queries and commands through MediatR, working only through IAegisRepo for reads
 * and writes. Each command handler follows the same order: load or validate, change through the
 * repository, call SaveAsync, then dispatch a PolicyChangedEvent. Because the event comes after
 * the save, a failed save raises no event. Create and update both turn PolicyRuleInput items into
 * AegisPolicyRule entities, checking each one with PolicyMapping.ValidateRule. The three assign
 * handlers forward their route, menu or role links straight to the repository.
 */
using Aegis.Security.Application.Common;
using Aegis.Security.Application.Dtos;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Events;
using Aegis.Security.Core.Exceptions;
using MediatR;

namespace Aegis.Security.Application.Policies;

public sealed class ListPoliciesHandler : IRequestHandler<ListPoliciesQuery, IReadOnlyList<PolicyDto>>
{
    private readonly IAegisRepo _repo;
    public ListPoliciesHandler(IAegisRepo repo) { _repo = repo; }
    public async Task<IReadOnlyList<PolicyDto>> Handle(ListPoliciesQuery _, CancellationToken ct)
        => (await _repo.ListPoliciesAsync(ct)).Select(Mapping.ToDto).ToList();
}

public sealed class GetPolicyHandler : IRequestHandler<GetPolicyQuery, PolicyDto>
{
    private readonly IAegisRepo _repo;
    public GetPolicyHandler(IAegisRepo repo) { _repo = repo; }
    public async Task<PolicyDto> Handle(GetPolicyQuery q, CancellationToken ct)
    {
        // A missing policy becomes AegisNotFoundException rather than a null result.
        var p = await _repo.GetPolicyAsync(q.Id, ct)
                ?? throw new AegisNotFoundException("Policy", q.Id);
        return Mapping.ToDto(p);
    }
}

public sealed class CreatePolicyHandler : IRequestHandler<CreatePolicyCommand, PolicyDto>
{
    private readonly IAegisRepo _repo;
    private readonly IDomainEventDispatcher _events;
    public CreatePolicyHandler(IAegisRepo repo, IDomainEventDispatcher events) { _repo = repo; _events = events; }

    public async Task<PolicyDto> Handle(CreatePolicyCommand cmd, CancellationToken ct)
    {
        // Names must be unique, so an existing policy with the same name ends the request with a
        // conflict before anything is built.
        var existing = await _repo.GetPolicyByNameAsync(cmd.Name, ct);
        if (existing is not null)
            throw new AegisConflictException($"A policy named '{cmd.Name}' already exists.");

        // The Id is generated here rather than on save, so each rule below can set PolicyId before
        // the policy is stored.
        var policy = new AegisPolicy
        {
            Id = Guid.NewGuid(),
            Name = cmd.Name,
            DisplayName = cmd.DisplayName,
            Description = cmd.Description,
            Effect = cmd.Effect,
            Combinator = cmd.Combinator,
            Priority = cmd.Priority,
            IsActive = cmd.IsActive
        };

        // The position index is paired with each rule because an Order of 0 is treated as unset
        // and replaced by that index: inputs with Order 0, 0, 5 end up with Order 0, 1, 5.
        foreach (var (r, i) in cmd.Rules.Select((r, i) => (r, i)))
        {
            // An invalid rule throws before AddPolicyAsync is called, so a partly built policy is
            // never handed to the repository.
            PolicyMapping.ValidateRule(r);
            policy.Rules.Add(new AegisPolicyRule
            {
                Id = Guid.NewGuid(),
                PolicyId = policy.Id,
                RuleType = r.RuleType,
                Operator = r.Operator,
                Attribute = r.Attribute,
                ExpectedValue = r.ExpectedValue,
                Order = r.Order == 0 ? i : r.Order
            });
        }

        await _repo.AddPolicyAsync(policy, ct);
        await _repo.SaveAsync(ct);
        // The event is raised only after SaveAsync returns and carries the new policy's id.
        await _events.DispatchAsync(new PolicyChangedEvent(policy.Id), ct);
        return Mapping.ToDto(policy);
    }
}

public sealed class UpdatePolicyHandler : IRequestHandler<UpdatePolicyCommand, PolicyDto>
{
    private readonly IAegisRepo _repo;
    private readonly IDomainEventDispatcher _events;
    public UpdatePolicyHandler(IAegisRepo repo, IDomainEventDispatcher events) { _repo = repo; _events = events; }

    public async Task<PolicyDto> Handle(UpdatePolicyCommand cmd, CancellationToken ct)
    {
        var policy = await _repo.GetPolicyAsync(cmd.Id, ct)
                     ?? throw new AegisNotFoundException("Policy", cmd.Id);

        // This is a partial update: a null field keeps the stored value. Priority and IsActive are
        // nullable value types, so .Value unwraps them.
        if (cmd.DisplayName is not null) policy.DisplayName = cmd.DisplayName;
        if (cmd.Description is not null) policy.Description = cmd.Description;
        if (cmd.Effect is not null) policy.Effect = cmd.Effect;
        if (cmd.Combinator is not null) policy.Combinator = cmd.Combinator;
        if (cmd.Priority is not null) policy.Priority = cmd.Priority.Value;
        if (cmd.IsActive is not null) policy.IsActive = cmd.IsActive.Value;

        // A null Rules list leaves the existing rules untouched. Any non-null list, even an empty
        // one, goes to ReplacePolicyRulesAsync.
        if (cmd.Rules is not null)
        {
            // ToList runs ValidateRule on every input before ReplacePolicyRulesAsync is called, so
            // one bad rule throws before the repository sees any rules. Replacement rules always
            // get new Ids, and Order 0 falls back to the index as in create.
            var rules = cmd.Rules.Select((r, idx) =>
            {
                PolicyMapping.ValidateRule(r);
                return new AegisPolicyRule
                {
                    Id = Guid.NewGuid(),
                    PolicyId = policy.Id,
                    RuleType = r.RuleType,
                    Operator = r.Operator,
                    Attribute = r.Attribute,
                    ExpectedValue = r.ExpectedValue,
                    Order = r.Order == 0 ? idx : r.Order
                };
            }).ToList();
            await _repo.ReplacePolicyRulesAsync(policy.Id, rules, ct);
        }

        await _repo.SaveAsync(ct);

        // Reload to get fresh rules for the response.
        var fresh = await _repo.GetPolicyAsync(policy.Id, ct) ?? policy;
        // The response and event come from the reloaded policy. If the reload returns null, they
        // use the in-memory copy, whose Id is the same.
        await _events.DispatchAsync(new PolicyChangedEvent(fresh.Id), ct);
        return Mapping.ToDto(fresh);
    }
}

public sealed class DeletePolicyHandler : IRequestHandler<DeletePolicyCommand, Unit>
{
    private readonly IAegisRepo _repo;
    private readonly IDomainEventDispatcher _events;
    public DeletePolicyHandler(IAegisRepo repo, IDomainEventDispatcher events) { _repo = repo; _events = events; }

    public async Task<Unit> Handle(DeletePolicyCommand cmd, CancellationToken ct)
    {
        var p = await _repo.GetPolicyAsync(cmd.Id, ct)
                ?? throw new AegisNotFoundException("Policy", cmd.Id);
        // Policies flagged IsSystem are refused with a conflict and left in place.
        if (p.IsSystem)
            throw new AegisConflictException("System policies cannot be deleted.");
        await _repo.DeletePolicyAsync(cmd.Id, ct);
        await _repo.SaveAsync(ct);
        // cmd.Id is used because the entity was deleted, and it matches the id that was loaded.
        await _events.DispatchAsync(new PolicyChangedEvent(cmd.Id), ct);
        return Unit.Value;
    }
}

public sealed class AssignRoutePoliciesHandler : IRequestHandler<AssignRoutePoliciesCommand, Unit>
{
    private readonly IAegisRepo _repo;
    private readonly IDomainEventDispatcher _events;
    public AssignRoutePoliciesHandler(IAegisRepo repo, IDomainEventDispatcher events) { _repo = repo; _events = events; }

    public async Task<Unit> Handle(AssignRoutePoliciesCommand cmd, CancellationToken ct)
    {
        // The Replace flag is passed through unchanged; what it does to existing links is up to
        // the repository.
        await _repo.AssignRoutePoliciesAsync(cmd.RouteId, cmd.PolicyIds, cmd.Replace, ct);
        await _repo.SaveAsync(ct);
        // The event is built without a policy id, since an assignment can touch several policies
        // at once.
        await _events.DispatchAsync(new PolicyChangedEvent(), ct);
        return Unit.Value;
    }
}

public sealed class AssignMenuPoliciesHandler : IRequestHandler<AssignMenuPoliciesCommand, Unit>
{
    private readonly IAegisRepo _repo;
    private readonly IDomainEventDispatcher _events;
    public AssignMenuPoliciesHandler(IAegisRepo repo, IDomainEventDispatcher events) { _repo = repo; _events = events; }

    public async Task<Unit> Handle(AssignMenuPoliciesCommand cmd, CancellationToken ct)
    {
        // Same flow as route assignment, keyed by MenuId.
        await _repo.AssignMenuPoliciesAsync(cmd.MenuId, cmd.PolicyIds, cmd.Replace, ct);
        await _repo.SaveAsync(ct);
        await _events.DispatchAsync(new PolicyChangedEvent(), ct);
        return Unit.Value;
    }
}

public sealed class AssignRolePoliciesHandler : IRequestHandler<AssignRolePoliciesCommand, Unit>
{
    private readonly IAegisRepo _repo;
    private readonly IDomainEventDispatcher _events;
    public AssignRolePoliciesHandler(IAegisRepo repo, IDomainEventDispatcher events) { _repo = repo; _events = events; }

    public async Task<Unit> Handle(AssignRolePoliciesCommand cmd, CancellationToken ct)
    {
        // Same flow as route assignment, keyed by RoleId.
        await _repo.AssignRolePoliciesAsync(cmd.RoleId, cmd.PolicyIds, cmd.Replace, ct);
        await _repo.SaveAsync(ct);
        await _events.DispatchAsync(new PolicyChangedEvent(), ct);
        return Unit.Value;
    }
}

/// <summary>Shared validation helper to keep handlers DRY.</summary>
internal static class PolicyMapping
{
    /// <summary>
    /// Only RuleType and ExpectedValue are required to be non-blank; Operator and Attribute are not
    /// checked here. Failures are thrown as AegisConflictException, the same type used for
    /// duplicate names.
    /// </summary>
    public static void ValidateRule(PolicyRuleInput r)
    {
        if (string.IsNullOrWhiteSpace(r.RuleType))
            throw new AegisConflictException("Each policy rule must specify a RuleType.");
        if (string.IsNullOrWhiteSpace(r.ExpectedValue))
            throw new AegisConflictException("Each policy rule must specify an ExpectedValue.");
    }
}
