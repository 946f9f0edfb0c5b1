/*
 * Sends patient requests as packets built afresh on every call, with the request name first and
 * the arguments after it, through the ProxyManager captured at construction. Beyond the usual get,
 * add, update and remove, it reads and sets a default patient. It also asks for the next patient
 * number and whether a patient id string is already taken. Each answer is decoded from the reply
 * as the type the method returns.
 */
using ObnoTec.Models;
using ObnoTec.Data;
using System.Collections.Generic;

namespace ObnoTec.Proxies
{
    class PatientProxyRepository : IPatientRepository
    {
		private ProxyManager manager;

		public PatientProxyRepository(ProxyManager manager)
		{
			this.manager = manager;
		}

        public Patient GetDefaultPatient()
        {
			var writer = new PacketWriter();
			writer.Write("IPatientRepository.GetDefaultPatient");
			var reader = manager.Send(writer);
			return reader.ReadPatient();
        }

        public int GetNextPatientId()
        {
            var writer = new PacketWriter();
			writer.Write("IPatientRepository.GetNextPatientId");
			var reader = manager.Send(writer);
			// The number comes back as an Int32, a narrower type than the Int64 keys that Add
			// reads into Id.
			return reader.ReadInt32();
        }

        public bool PatientIdExists(string patientId, long except)
        {
			var writer = new PacketWriter();
			writer.Write("IPatientRepository.PatientIdExists");
			writer.Write(patientId);
			// The arguments are written in parameter order: the string first, then except as an
			// Int64.
			writer.Write(except);
			var reader = manager.Send(writer);
			return reader.ReadBoolean();
		}

        public void SetDefaultPatient(Patient patient)
        {
			var writer = new PacketWriter();
			writer.Write("IPatientRepository.SetDefaultPatient");
			writer.Write(patient);
			manager.Send(writer);
		}

		public IEnumerable<Patient> GetAll()
		{
			var writer = new PacketWriter();
			writer.Write("IPatientRepository.GetAll");
			var reader = manager.Send(writer);
			return reader.ReadArray(() => reader.ReadPatient());
		}

		public Patient GetById(long id)
		{
			var writer = new PacketWriter();
			writer.Write("IPatientRepository.GetById");
			writer.Write(id);
			var reader = manager.Send(writer);
			return reader.ReadPatient();
		}

		public void Add(Patient item)
		{
			var writer = new PacketWriter();
			writer.Write("IPatientRepository.Add");
			writer.Write(item);
			var reader = manager.Send(writer);
			item.Id = reader.ReadInt64();
		}

		public void Update(Patient item)
		{
			var writer = new PacketWriter();
			writer.Write("IPatientRepository.Update");
			writer.Write(item);
			manager.Send(writer);
		}

		public void Remove(long id)
		{
			var writer = new PacketWriter();
			writer.Write("IPatientRepository.Remove");
			writer.Write(id);
			manager.Send(writer);
		}
    }
}
