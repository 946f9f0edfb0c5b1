/*
 * Hands out the data repositories by their interface. RepositoryCreationHandler makes one for an
 * interface type: CreateDefaultRepository (the default) the local one of ObnoTec.Data that talks
 * to the database file, App's handler the remote proxy. Each is made once and kept until the
 * handler is replaced.
 */
using System;
using System.Collections.Generic;

namespace ObnoTec.Framework
{
    public static class Repository
    {
        private static readonly Dictionary<Type, object> repositories = new Dictionary<Type, object>();
        private static Func<Type, object> repositoryCreationHandler = CreateDefaultRepository;

        public static Func<Type, object> RepositoryCreationHandler
        {
            get { return repositoryCreationHandler; }
            set
            {
                lock (repositories)
                {
                    repositoryCreationHandler = value;
                    repositories.Clear();
                }
            }
        }

        public static T Get<T>()
        {
            lock (repositories)
            {
                if (!repositories.TryGetValue(typeof(T), out var repository))
                {
                    repository = repositoryCreationHandler(typeof(T));
                    repositories[typeof(T)] = repository;
                }
                return (T)repository;
            }
        }

        /// <summary>
        /// IXRepository is served by ObnoTec.Repositories.XRepository, in the interface's assembly.
        /// </summary>
        public static object CreateDefaultRepository(Type interfaceType)
        {
            var typeName = "ObnoTec.Repositories." + interfaceType.Name.Substring(1);
            return Activator.CreateInstance(interfaceType.Assembly.GetType(typeName, true));
        }
    }
}
