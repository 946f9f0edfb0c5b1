/*
 * Lists the available games with a fullscreen option and launches a chosen game for the patient
 * passed at construction.
 */
using ObnoTec.Framework;
using ObnoTec.Models;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace ObnoTec.ViewModels
{
    public class GameListViewModel : StackableScreenViewModel
    {
        private bool _startInFullScreen;
        private Patient patient;

        public bool StartInFullscreen
        {
            get { return _startInFullScreen; }
            set
            {
                if (_startInFullScreen != value)
                {
                    _startInFullScreen = value;
                    NotifyChange(() => StartInFullscreen);
                }
            }
        }

        /// <summary>
        /// Exposes the shared game list directly; nothing is filtered per patient.
        /// </summary>
        public IEnumerable<Game> Games { get { return Game.Games; } }

        public GameListViewModel(Patient patient)
        {
            this.patient = patient;
        }

        public void StartGame(Game game)
        {
            GameHelper.StartGame(game, patient);
        }
    }
}
