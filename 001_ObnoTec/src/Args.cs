namespace ObnoTec;

public delegate void Handler<T>(object sender, Args<T> e);
