/*
 * Forwards game session repository calls to the remote data service through ProxyManager. Requests
 * that concern a patient send only the patient id. Each request is the operation name followed by
 * its arguments, and the reply is read as game sessions, a session number or a new id, depending
 * on the operation.
 */
using System.Collections.Generic;
using ObnoTec.Common;
using ObnoTec.Data;
using ObnoTec.Models.Sessions;

namespace ObnoTec.Proxies
{
    class GameSessionProxyRepository : IGameSessionRepository
    {
        /// <summary>
        /// The one connection every request goes through; it is assigned only in the constructor.
        /// </summary>
        private ProxyManager manager;

        public GameSessionProxyRepository(ProxyManager manager)
        {
            this.manager = manager;
        }

        public IEnumerable<GameSession> GetAllForPatient(long patientId)
        {
            var writer = new PacketWriter();
            writer.Write("IGameSessionRepository.GetAllForPatient");
            writer.Write(patientId);
            var reader = manager.Send(writer);
            // ReadGameSession runs once per element of the returned array.
            return reader.ReadArray(() => reader.ReadGameSession());
        }

        public void RemoveAllForPatient(long patientId)
        {
            var writer = new PacketWriter();
            writer.Write("IGameSessionRepository.RemoveAllForPatient");
            writer.Write(patientId);
            manager.Send(writer);
        }

        public int GetNextSessionNumber(long patientId)
        {
            var writer = new PacketWriter();
            writer.Write("IGameSessionRepository.GetNextSessionNumber");
            writer.Write(patientId);
            var reader = manager.Send(writer);
            // The next session number arrives from the service as a 32-bit integer.
            return reader.ReadInt32();
        }

        public IEnumerable<GameSession> GetAll()
        {
            var writer = new PacketWriter();
            writer.Write("IGameSessionRepository.GetAll");
            var reader = manager.Send(writer);
            return reader.ReadArray(() => reader.ReadGameSession());
        }

        public GameSession GetById(long id)
        {
            var writer = new PacketWriter();
            writer.Write("IGameSessionRepository.GetById");
            writer.Write(id);
            var reader = manager.Send(writer);
            return reader.ReadGameSession();
        }

        public void Add(GameSession item)
        {
            var writer = new PacketWriter();
            writer.Write("IGameSessionRepository.Add");
            writer.Write(item);
            var reader = manager.Send(writer);
            // The reply carries the id the service gave the new session, which is copied onto the
            // item passed in.
            item.Id = reader.ReadInt64();
        }

        public void Update(GameSession item)
        {
            var writer = new PacketWriter();
            writer.Write("IGameSessionRepository.Update");
            writer.Write(item);
            // No reply is read for updates or removals.
            manager.Send(writer);
        }

        public void Remove(long id)
        {
            var writer = new PacketWriter();
            writer.Write("IGameSessionRepository.Remove");
            writer.Write(id);
            manager.Send(writer);
        }
    }
}
