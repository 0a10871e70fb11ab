/*
 * Supplies a commit-verifying factory whose checks always answer NotVerified, whatever the mapper
 * type or identity.
 */
using System.Runtime.CompilerServices;

using Acme.Wattle.DomainObjects.Interfaces;
using Acme.Wattle.Mappers.Interfaces;
using Acme.Wattle.Primitives;

namespace Acme.Wattle.DomainObjects;

/// <summary>
/// Пустая фабрика проверок фиксации: проверять нечего, ответ всегда <see cref="UnitOfWorkCommitVerifyingResult.NotVerified"/>.
/// </summary>
public sealed class UnitOfWorkCommitVerifyingFactoryEmpty : IUnitOfWorkCommitVerifyingFactory
{
    /// <summary>
    /// Verifying holds no state, so one shared instance is returned from every Create call.
    /// </summary>
    private static readonly Verifying s_verifying = new();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public UnitOfWorkCommitVerifyingFactoryEmpty(IUnitOfWorkProvider unitOfWorkProvider)
    {
        // The provider is only checked for null and is not kept.
        if (unitOfWorkProvider == null)
        {
            ThrowsHelper.ThrowArgumentNullException(nameof(unitOfWorkProvider));
        }
    }

    /// <inheritdoc/>
    public IUnitOfWorkCommitVerifying Create<TMapper>(long identity) where TMapper : IMapper => s_verifying;

    private sealed class Verifying : IUnitOfWorkCommitVerifying
    {
        public UnitOfWorkCommitVerifyingResult Verify(Guid sessionId, IMappersSession mappersSession) => UnitOfWorkCommitVerifyingResult.NotVerified;

        public ValueTask<UnitOfWorkCommitVerifyingResult> VerifyAsync(Guid sessionId, IMappersSession mappersSession) => ValueTask.FromResult(UnitOfWorkCommitVerifyingResult.NotVerified);
    }
}
