// Stand-in for the framework's unit-of-work provider: one current unit of work at a time.
using Acme.Wattle.DomainObjects.Interfaces;
using Acme.Wattle.Mappers.Interfaces;
using Acme.Wattle.QueueProcessors.Interfaces;

namespace Acme.Wattle.Stubs;

/// <summary>
/// Поставщик текущего unitOfWork: <see cref="Begin"/> начинает новый, <see cref="Instance"/> начинается при первом обращении.
/// </summary>
public sealed class UnitOfWorkProvider : IUnitOfWorkProvider
{
    private readonly IMappers m_mappers;
    private readonly IExceptionPolicy m_exceptionPolicy;
    private readonly IQueueItemProcessor m_queueRepair;
    private UnitOfWork? m_current;

    public UnitOfWorkProvider(IMappers mappers, IExceptionPolicy exceptionPolicy, IQueueItemProcessor queueRepair)
    {
        m_mappers = mappers;
        m_exceptionPolicy = exceptionPolicy;
        m_queueRepair = queueRepair;
    }

    public IUnitOfWork Instance => m_current ?? Begin();

    public UnitOfWork Begin() => m_current = new UnitOfWork(m_mappers, m_exceptionPolicy, m_queueRepair);
}
