using System;
using System.Security.Cryptography;
using System.Threading;
using AccessControl;

namespace App.Caching
{
    /// <summary>
    /// Таймер
    /// </summary>
    internal class IdleWatchdog : IDisposable
    {
        /// <summary>
        /// События таймера
        /// </summary>
        /// <param name="Watchdog">Таймер</param>
        /// <param name="Idle">Сработал ли таймер</param>
        public delegate void IdleChangedHandler(IdleWatchdog Watchdog, bool Idle); private event IdleChangedHandler IdleChanged;

        // Таймер
        private Timer Timer;

        // Время
        private int Period;
        /// <summary>
        /// Checked again in Elapsed: a callback already queued when Reset moves the deadline sees
        /// it is still ahead and re-arms for the rest instead of reporting idle.
        /// </summary>
        private TimePoint Deadline;

        // Статус
        private object Lock = new object();
        /// <summary>
        /// Whether Dispose reports the end of an idle period.
        /// </summary>
        private bool Loop;
        /// <summary>
        /// True from the idle event until the matching false one, so each true is followed by at
        /// most one false.
        /// </summary>
        private bool Invoke;

        /// <summary>
        /// Добавить обработчик события
        /// </summary>
        public void AddIdleChanged(IdleChangedHandler Handler)
        {
            IdleChanged += Handler;
        }

        /// <summary>
        /// Удалить обработчик события
        /// </summary>
        public void RemoveIdleChanged(IdleChangedHandler Handler)
        {
            IdleChanged -= Handler;
        }

        /// <summary>
        /// Инициализация таймера
        /// </summary>
        /// <param name="Loop">Сообщать ли об окончании при уничтожении</param>
        public IdleWatchdog(int Interval, IdleChangedHandler Handler, bool Loop = false)
        {
            // Created disarmed, so the callback cannot run before the period, flag and handler
            // below are set.
            Timer = new Timer(Elapsed, null, Timeout.Infinite, Timeout.Infinite);

            // Сохранение
            Period = Interval;
            this.Loop = Loop;
            AddIdleChanged(Handler);

            // Старт
            if (Period > 0) Start();
        }

        // Уничтожить таймер
        public void Dispose()
        {
            // Raises false only if the watchdog is idle at this moment.
            lock (Lock) if (Loop) Over();
            Timer.Dispose();
        }

        /// <summary>
        /// Запустить таймер
        /// </summary>
        public void Reset(int Interval = 0)
        {
            // Zero keeps the last period; a negative one is stored and leaves the watchdog inert
            // until a positive one is given.
            lock (Lock)
            {
                // Сохранить интервал
                if (Interval != 0) Period = Interval;

                // Проверка
                if (Period > 0) Start();
            }
        }

        /// <summary>
        /// Остановить таймер
        /// </summary>
        public void Stop()
        {
            lock (Lock)
            {
                // Остановить
                Period = 0;
                Timer.Change(Timeout.Infinite, 0);

                // Обработка
                Over();
            }
        }

        /// <summary>
        /// Запуск
        /// </summary>
        private void Start()
        {
            // Сохранить время
            Deadline = TimePoint.Now() + Period;

            // Запустить таймер
            Timer.Change(Period, 0);

            // Обработка
            Over();
        }

        /// <summary>
        /// Обработка
        /// </summary>
        private void Over()
        {
            // Проверка
            if (Invoke)
            {
                // Сохранение
                Invoke = false;

                // Событие
                if (IdleChanged != null) IdleChanged(this, false);
            }
        }

        /// <summary>
        /// Таймер
        /// </summary>
        private void Elapsed(object State)
        {
            lock (Lock)
            {
                // Проверка
                if (Period <= 0) return;

                // Время
                TimePoint Time = TimePoint.Now();

                // Проверка
                if (Deadline > Time)
                {
                    // Таймер
                    Timer.Change((Deadline - Time).Milliseconds(), 0);
                }
                else
                {
                    // Сохранение
                    if (!Invoke)
                    {
                        // Set before raising, so a handler calling Reset on this thread re-enters
                        // the lock and raises false.
                        Invoke = true;
                        if (IdleChanged != null) IdleChanged(this, true);
                    }
                }
            }
        }
    }
}
