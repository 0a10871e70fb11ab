// Stand-in for the framework's unit of work: behaviours around one mappers session.
using Acme.Wattle.DomainObjects.DomainBehaviours;
using Acme.Wattle.DomainObjects.Interfaces;
using Acme.Wattle.Mappers.Interfaces;
using Acme.Wattle.QueueProcessors.Interfaces;

namespace Acme.Wattle.Stubs;

/// <summary>
/// Единица работы: сохраняет и фиксирует поведения, фиксирует или откатывает сессию и закрывает поведения со стадией.
/// </summary>
public sealed class UnitOfWork : IUnitOfWork
{
    private readonly IMappers m_mappers;
    private readonly IExceptionPolicy m_exceptionPolicy;
    private readonly IQueueItemProcessor m_queueRepair;
    private readonly MappersSession m_session;
    private readonly List<IDomainBehaviour> m_behaviours = new();

    public UnitOfWork(IMappers mappers, IExceptionPolicy exceptionPolicy, IQueueItemProcessor queueRepair)
    {
        m_mappers = mappers;
        m_exceptionPolicy = exceptionPolicy;
        m_queueRepair = queueRepair;
        m_session = (MappersSession)mappers.OpenSession(null);
    }

    public IMappersSession MappersSession => m_session;

    public IDomainBehaviourWithConfirmation CreateDomainBehaviourWithConfirmation(Func<IUnitOfWorkCommitVerifying> unitOfWorkCommitVerifying)
        => new DomainBehaviourWithConfirmation(m_exceptionPolicy, m_mappers, m_queueRepair, unitOfWorkCommitVerifying());

    public void AddBehaviour(IDomainBehaviour behaviour) => m_behaviours.Add(behaviour);

    public void Commit()
    {
        m_behaviours.ForEach(behaviour => behaviour.Save(m_session));
        m_behaviours.ForEach(behaviour => behaviour.Commit(this));

        var stage = UnitOfWorkStages.Success;
        try
        {
            m_session.Commit();
        }
        catch (Exception exception)
        {
            m_exceptionPolicy.Notfy(exception);
            stage = UnitOfWorkStages.SuccessAfterRefresh;
        }

        m_behaviours.ForEach(behaviour => behaviour.Commited(stage));
        m_behaviours.ForEach(behaviour => behaviour.Close(stage));
    }

    public async ValueTask CommitAsync()
    {
        foreach (var behaviour in m_behaviours)
        {
            await behaviour.SaveAsync(m_session);
        }

        foreach (var behaviour in m_behaviours)
        {
            await behaviour.CommitAsync(this);
        }

        var stage = UnitOfWorkStages.Success;
        try
        {
            m_session.Commit();
        }
        catch (Exception exception)
        {
            await m_exceptionPolicy.NotfyAsync(exception);
            stage = UnitOfWorkStages.SuccessAfterRefresh;
        }

        foreach (var behaviour in m_behaviours)
        {
            await behaviour.CommitedAsync(stage);
        }

        foreach (var behaviour in m_behaviours)
        {
            await behaviour.CloseAsync(stage);
        }
    }

    public void Rollback()
    {
        m_session.Rollback();
        m_behaviours.ForEach(behaviour => behaviour.Close(UnitOfWorkStages.Fail));
    }
}
