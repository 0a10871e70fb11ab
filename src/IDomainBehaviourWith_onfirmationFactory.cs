using System;
using Acme.Wattle.Mappers.Interfaces;
using Acme.Wattle.DomainObjects.Interfaces;

namespace Acme.Wattle.DomainObjects
{
    /// <summary>
    /// Фабрика создания 'Поведение с подтверждением' (<see cref="IDomainBehaviourWithСonfirmation"/>).
    /// </summary>
    public interface IDomainBehaviourWithСonfirmationFactory
    {
        /// <summary>
        /// Создать экземпляр реализующий <see cref="IDomainBehaviourWithСonfirmation"/>.
        /// <para>В котором будет определена проверка фиксации <see cref="IUnitOfWorkCommitVerifying"/>, 
        /// с <see cref="UnitOfWorkCommitVerifying"/>.<see cref="UnitOfWorkCommitVerifying.DoSettingsLastIdentityVerifying"/>.</para>
        /// </summary>
        /// <param name="mapperId">Идентификатор типа маппера.</param>
        /// <param name="identity">Идентификатор объекта по которому определим проверку версии по 'Идентификатору' в достигнута ли последняя версия.</param>
        /// <returns>Возвращает контракт 'Поведение с Подтверждением'.</returns>
        IDomainBehaviourWithСonfirmation CreateDomainBehaviourWithСonfirmation(Guid mapperId, long identity);

        /// <summary>
        /// Создать экземпляр реализующий <see cref="IDomainBehaviourWithСonfirmation"/>.
        /// <br/>В котором будет определена проверка фиксации <see cref="IUnitOfWorkCommitVerifying"/>, 
        /// с <see cref="UnitOfWorkCommitVerifying"/>.<see cref="UnitOfWorkCommitVerifying.DoSettingsLastIdentityKeyVerifying"/>.
        /// </summary>
        /// <param name="mapperId">Идентификатор типа маппера.</param>
        /// <param name="identity">Идентификатор объекта по которому определим проверку версии по 'Ключу' в достигнута ли последняя версия.</param>
        /// <param name="updateKey">Ключ по которому определим проверку версии в достигнута ли последняя версия.</param>
        /// <returns>Возвращает контракт 'Поведение с Подтверждением'.</returns>
        IDomainBehaviourWithСonfirmation CreateDomainBehaviourWithСonfirmation(Guid mapperId, long identity, Guid updateKey);

        /// <summary>
        /// Создать экземпляр реализующий <see cref="IDomainBehaviourWithСonfirmation"/>.
        /// <br/>В котором будет определена проверка фиксации <see cref="IUnitOfWorkCommitVerifying"/>, 
        /// с <see cref="UnitOfWorkCommitVerifying"/>.<see cref="UnitOfWorkCommitVerifying.DoSettingsLastIdentityVerifying"/>.
        /// </summary>
        /// <typeparam name="TMapper">Тип используемого маппера - по идентификатору маппера <see cref="IMapper.Id"/> будет выбрана реализация <see cref="IMapper"/>.</typeparam>
        /// <param name="identity">Идентификатор объекта по которому определим проверку версии по 'Идентификатору' в достигнута ли последняя версия.</param>
        /// <returns>Возвращает контракт 'Поведение с Подтверждением'.</returns>
        IDomainBehaviourWithСonfirmation CreateDomainBehaviourWithСonfirmation<TMapper>(long identity) where TMapper : IMapper;

        /// <summary>
        /// Создать экземпляр реализующий <see cref="IDomainBehaviourWithСonfirmation"/>.
        /// </summary>
        /// <param name="thtowIsNotDefinedCommitVerifying"><see langword="true"/> - бросить исключение, если не определено 'Проверка фиксации', иначе - не бросить исключение.</param>
        /// <returns>Возвращает контракт 'Поведение с Подтверждением'.</returns>
        IDomainBehaviourWithСonfirmation CreateDomainBehaviourWithСonfirmation(bool thtowIsNotDefinedCommitVerifying = true);

        /// <summary>
        /// Создать экземпляр реализующий <see cref="IDomainBehaviourWithСonfirmation"/>.
        /// </summary>
        /// <param name="unitOfWorkCommitVerifying">Действие для получения проверки фиксации <see cref="IUnitOfWorkCommitVerifying"/>.</param>
        /// <returns>Возвращает контракт 'Поведение с Подтверждением'.</returns>
        IDomainBehaviourWithСonfirmation CreateDomainBehaviourWithСonfirmation(Func<IUnitOfWorkCommitVerifying> unitOfWorkCommitVerifying);
    }
}
