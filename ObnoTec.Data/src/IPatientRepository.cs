/*
 * Patient repository with getting and setting the default patient, the next id, and an existence
 * check that excludes one id.
 */
using ObnoTec.Models;

namespace ObnoTec
{
    public interface IPatientRepository : IRepository<Patient>, IRepository
    {
        Patient GetDefaultPatient();
        int GetNextPatientId();
        bool PatientIdExists(string patientId, long except);
        void SetDefaultPatient(Patient patient);
    }
}
