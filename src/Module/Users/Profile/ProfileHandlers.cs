/*
 * Reads and updates a user's own profile. GetMeQueryHandler projects the user row into
 * UserProfileDto through the no-tracking context and returns null when no row has the id.
 * UpdateProfileCommandHandler loads the row with tracking through AppDbContext, validates the
 * body, overwrites the fields and saves. Every outcome comes back as an UpdateProfileResult with a
 * flag and a message, not as an exception.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using ObsaDex.Application.Contracts.Users;
using ObsaDex.Infrastructure.Persistence;

namespace ObsaDex.Module.Users.Profile;

public record GetMeQuery(int UserId) : IRequest<UserProfileDto?>;

public record UpdateProfileCommand(int UserId, UpdateProfileRequest Request) : IRequest<UpdateProfileResult>;

public record UpdateProfileResult(bool Success, string Message);

public class GetMeQueryHandler : IRequestHandler<GetMeQuery, UserProfileDto?>
{
    private readonly AppReadDbContext _read;

    public GetMeQueryHandler(AppReadDbContext read) => _read = read;

    public Task<UserProfileDto?> Handle(GetMeQuery request, CancellationToken cancellationToken)
        => _read.Users
            .Where(u => u.Id == request.UserId)
            .Select(u => new UserProfileDto
            {
                Id = u.Id,
                Email = u.Email,
                FullName = u.FullName,
                Phone = u.Phone,
                Address = u.Address
            })
            .FirstOrDefaultAsync(cancellationToken);
}

public class UpdateProfileCommandHandler : IRequestHandler<UpdateProfileCommand, UpdateProfileResult>
{
    private readonly AppDbContext _db;

    public UpdateProfileCommandHandler(AppDbContext db) => _db = db;

    public async Task<UpdateProfileResult> Handle(UpdateProfileCommand command, CancellationToken cancellationToken)
    {
        // Loaded with tracking, so the assignments below become an UPDATE on SaveChangesAsync.
        var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == command.UserId, cancellationToken);
        // UserController maps exactly this text to 404.
        if (user is null)
            return new UpdateProfileResult(false, "Không tìm thấy tài khoản.");

        var r = command.Request;
        // The name is checked after the lookup, so an unknown user gets the not-found result even
        // when the name is blank. Neither failure saves anything.
        if (string.IsNullOrWhiteSpace(r.FullName))
            return new UpdateProfileResult(false, "Họ tên là bắt buộc.");

        user.FullName = r.FullName.Trim();
        // Phone and Address are replaced, not merged: a null in the request clears the stored
        // value, and input of only whitespace is stored as an empty string.
        user.Phone = r.Phone?.Trim();
        user.Address = r.Address?.Trim();
        await _db.SaveChangesAsync(cancellationToken);
        return new UpdateProfileResult(true, "Đã cập nhật hồ sơ.");
    }
}
